/*
 * Tests the NUT client and its UPS model: linking fails against an empty host, a closed port or a
 * silent server; Refresh turns NUT variables into sensor states and returns only the sensors that
 * changed; and SplitArguments splits a reply line into arguments.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.Devices;
using Xunit;

public class NutTests
{
    [Fact]
    public void Link_with_an_empty_host_or_a_refused_port_fails_as_an_invalid_address()
    {
        // Binding to port 0 takes a free port, and stopping the listener leaves that port refusing
        // connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        int invalid = 0;
        var nut = new SOLNOTECNut { timeoutSeconds = 1, onInvalidIP = () => invalid++ };
        Assert.False(nut.Link(""));
        Assert.False(nut.Link("127.0.0.1", port));
        nut.Dispose();
        // Both failures are expected to go through onInvalidIP, one count each.
        Assert.Equal(2, invalid);
        Assert.False(nut.isOnline);
    }

    [Fact]
    public void A_server_that_accepts_and_never_answers_gives_onError_with_its_reason()
    {
        // Nothing ever accepts from this listener, yet the system still completes the connection,
        // so the link connects and then gives up after one second with no answer.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var errors = new List<string>();
        int invalid = 0;
        var nut = new SOLNOTECNut { timeoutSeconds = 1, onError = errors.Add, onInvalidIP = () => invalid++ };

        Assert.False(nut.Link("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        nut.Dispose();
        listener.Stop();

        Assert.Equal(0, invalid);
        Assert.Equal("NutUps [127.0.0.1] not responding. no UPS found on server", Assert.Single(errors));
    }

    private static Dictionary<string, string> Vars(params string[] pairs)
    {
        var d = new Dictionary<string, string>();
        // Reads the arguments as name, value pairs; an odd count throws on the last name.
        for (int i = 0; i < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1];
        return d;
    }

    [Fact]
    public void Status_flags_set_the_sensors_and_an_unchanged_poll_returns_none()
    {
        var ups = new NutUps(new SOLNOTECNut(), "ups1");
        Assert.DoesNotContain("onbattery", ups.BatteryLow.ID.ToLowerInvariant());

        // OB and LB in ups.status turn both sensors on, and the result lists them as OnBattery
        // then BatteryLow; on the next call a null description keeps Rack.
        var changed = ups.Refresh(Vars("ups.status", "OB LB", "battery.charge", "40"), "Rack", 5);
        Assert.Equal(new[] { ups.OnBattery, ups.BatteryLow }, changed);
        Assert.True(ups.OnBattery.isOn && ups.BatteryLow.isOn);
        Assert.Equal(40, ups.BatteryPercent);
        Assert.Empty(ups.Refresh(Vars("ups.status", "OB LB"), null, 5));
        Assert.Equal("Rack", ups.Description);

        Assert.Equal(new[] { ups.OnBattery, ups.BatteryLow }, ups.Refresh(Vars("ups.status", "OL"), null, 5));
        Assert.False(ups.OnBattery.isOn || ups.BatteryLow.isOn);
    }

    [Fact]
    public void Low_battery_is_derived_from_the_runtime_only_on_battery_and_when_it_was_read()
    {
        var ups = new NutUps(new SOLNOTECNut(), "ups1");

        // With argument 5, a runtime of 359 seconds on battery counts as low and 360 does not; on
        // line, or on battery with no runtime read, it stays off, and with argument 0 a 60-second
        // runtime is not low.
        ups.Refresh(Vars("ups.status", "OL", "battery.runtime", "60"), null, 5);
        Assert.False(ups.BatteryLow.isOn);
        ups.Refresh(Vars("ups.status", "OB"), null, 5);
        Assert.False(ups.BatteryLow.isOn);
        ups.Refresh(Vars("ups.status", "OB", "battery.runtime", "359"), null, 5);
        Assert.True(ups.BatteryLow.isOn);
        ups.Refresh(Vars("ups.status", "OB", "battery.runtime", "360"), null, 5);
        Assert.False(ups.BatteryLow.isOn);
        ups.Refresh(Vars("ups.status", "OB", "battery.runtime", "60"), null, 0);
        Assert.False(ups.BatteryLow.isOn);
    }

    [Fact]
    public void ApplyAvailability_returns_only_the_sensors_that_change()
    {
        var ups = new NutUps(new SOLNOTECNut(), "ups1");

        // The UPS starts available, so only a change to false reports both sensors, and a repeat
        // reports none.
        Assert.Empty(ups.ApplyAvailability(true));
        Assert.Equal(new[] { ups.OnBattery, ups.BatteryLow }, ups.ApplyAvailability(false));
        Assert.False(ups.isAvailable || ups.OnBattery.isAvailable);
        Assert.Empty(ups.ApplyAvailability(false));
    }

    [Fact]
    public void SplitArguments_handles_quotes_escapes_and_empty_quoted_arguments()
    {
        // Repeated spaces make one separator, a backslash escapes a quote inside quotes, and ""
        // yields an empty argument; outside quotes a backslash is kept as it is.
        Assert.Equal(new[] { "VAR", "ups", "say \"hi\" now", "" },
            TcpLineClient.SplitArguments("VAR  ups \"say \\\"hi\\\" now\" \"\""));
        Assert.Equal(new[] { "a\\b" }, TcpLineClient.SplitArguments("a\\b"));
    }
}
