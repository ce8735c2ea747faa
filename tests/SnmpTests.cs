/*
 * Round-trips SNMP messages through SnmpCodec: an encoded request, a response built in memory,
 * integer decoding, OID limits, bad input and a hand-built v1 trap. Tlv assembles BER fields by
 * hand, so the decoder is also checked against bytes that the encoder did not make.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

public class SnmpTests
{
    /// <summary>
    /// Writes the tag, a single length byte, then the parts joined; this matches BER short form
    /// only while the content stays under 128 bytes.
    /// </summary>
    private static byte[] Tlv(byte tag, params byte[][] parts)
    {
        byte[] content = parts.SelectMany(p => p).ToArray();
        return new[] { tag, (byte)content.Length }.Concat(content).ToArray();
    }

    [Fact]
    public void A_GetRequest_decodes_to_what_was_encoded()
    {
        // A request id of 300 needs two content bytes, and the second OID's leading dot is
        // expected to be accepted.
        byte[] data = SnmpCodec.EncodeRequest(300, "public", new List<string> { "1.3.6.1.2.1.1.1.0", ".1.3.6.1.2.1.33.1.2.3.0" }, SOLNOTECSnmpVersion.V2c);
        SnmpMessage message = SnmpCodec.DecodeMessage(data, null);

        Assert.Equal(SOLNOTECSnmpVersion.V2c, message.Version);
        Assert.Equal("public", message.Community);
        // 160 is the GetRequest PDU tag, and each requested value comes back as a NULL, type 5,
        // with no content.
        Assert.Equal(160, message.PduType);
        Assert.Equal(300, message.RequestId);
        Assert.Equal(2, message.Values.Count);
        Assert.All(message.Values, v => { Assert.Equal(5, v.Type); Assert.Empty(v.Raw); });
    }

    [Fact]
    public void A_GetResponse_from_EncodePdu_decodes_to_the_same_values()
    {
        var response = new SnmpMessage { Version = SOLNOTECSnmpVersion.V1, CommunityBytes = Encoding.UTF8.GetBytes("private"), RequestId = -5 };
        // 200 characters need a long-form length, and 0x00 0x80 is the integer 128, the leading
        // zero keeping it positive.
        response.Values.Add(new SOLNOTECSnmpValue("1.3.6.1.2.1.1.5.0", 4, Encoding.UTF8.GetBytes(new string('u', 200))));
        response.Values.Add(new SOLNOTECSnmpValue("1.3.6.1.2.1.33.1.2.3.0", 2, new byte[] { 0x00, 0x80 }));

        SnmpMessage message = SnmpCodec.DecodeMessage(SnmpCodec.EncodePdu(response), null);

        Assert.Equal(SOLNOTECSnmpVersion.V1, message.Version);
        Assert.Equal("private", message.Community);
        Assert.Equal(162, message.PduType);
        Assert.Equal(-5, message.RequestId);
        Assert.Equal(new string('u', 200), message.Values[0].asString);
        Assert.Equal("128", message.Values[1].asString);
    }

    [Fact]
    public void Integers_are_sign_extended_and_unsigned_values_are_not()
    {
        // DecodeInteger sign-extends from the first byte, so 0xFF is -1 and 0x80 is -128, and an
        // empty value gives 0; DecodeUnsigned reads 0xFF 0xFF as 65535.
        Assert.Equal(-1, SnmpCodec.DecodeInteger(new byte[] { 0xFF }));
        Assert.Equal(128, SnmpCodec.DecodeInteger(new byte[] { 0x00, 0x80 }));
        Assert.Equal(-128, SnmpCodec.DecodeInteger(new byte[] { 0x80 }));
        Assert.Equal(0, SnmpCodec.DecodeInteger(new byte[0]));
        Assert.Equal(65535ul, SnmpCodec.DecodeUnsigned(new byte[] { 0xFF, 0xFF }));
    }

    [Fact]
    public void An_oid_with_a_first_arc_over_2_is_refused()
    {
        // BER packs the first two arcs into one number, 40 times the first plus the second, so a
        // first arc above 2, or a second arc above 39 under first arc 1, cannot be encoded.
        Assert.Throws<ArgumentException>(() => SnmpCodec.EncodeRequest(1, "public", new List<string> { "3.1.1" }, SOLNOTECSnmpVersion.V1));
        Assert.Throws<ArgumentException>(() => SnmpCodec.EncodeRequest(1, "public", new List<string> { "1.40" }, SOLNOTECSnmpVersion.V1));
    }

    [Fact]
    public void A_truncated_or_wrong_version_message_gives_null_and_one_log_line()
    {
        byte[] data = SnmpCodec.EncodeRequest(1, "public", new List<string> { "1.3.6.1" }, SOLNOTECSnmpVersion.V1);
        var log = new List<string>();
        Assert.Null(SnmpCodec.DecodeMessage(data.Take(data.Length - 3).ToArray(), log.Add));
        Assert.Single(log);

        // In this short message byte 4 is the version integer's value, after the sequence tag, its
        // length, the integer tag and its length; the decoder refuses 3.
        data[4] = 3;
        Assert.Null(SnmpCodec.DecodeMessage(data, log.Add));
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public void A_v1_trap_gives_its_agent_address_and_trap_id()
    {
        // The trap PDU holds the enterprise OID, the agent's IP address, the generic and specific
        // trap numbers, time ticks and an empty variable list; generic 0, 3 and 6 are coldStart,
        // linkUp and enterpriseSpecific.
        byte[] Trap(byte generic) => Tlv(48, Tlv(2, new byte[] { 0 }), Tlv(4, Encoding.ASCII.GetBytes("public")),
            Tlv(164, Tlv(6, new byte[] { 43, 6, 1, 4, 1, 9 }), Tlv(64, new byte[] { 127, 0, 0, 1 }),
                Tlv(2, new byte[] { generic }), Tlv(2, new byte[] { 0 }), Tlv(67, new byte[] { 0 }), Tlv(48)));

        SnmpMessage coldStart = SnmpCodec.DecodeMessage(Trap(0), null);
        SnmpMessage linkUp = SnmpCodec.DecodeMessage(Trap(3), null);
        SnmpMessage enterprise = SnmpCodec.DecodeMessage(Trap(6), null);

        Assert.Equal(164, coldStart.PduType);
        Assert.Equal("127.0.0.1", coldStart.AgentAddress);
        Assert.Empty(coldStart.Values);
        Assert.NotNull(linkUp.TrapId);
        Assert.NotEqual(linkUp.TrapId, enterprise.TrapId);
    }
}
