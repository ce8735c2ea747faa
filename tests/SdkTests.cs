/*
 * Tests the SDK adapters that publish driver devices on a platform: a battery level with its
 * low-battery event, a relay shown as a light, and an interlocked mode list.
 */
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.API;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;

public class SdkTests
{
    [Fact]
    public void The_battery_level_is_clamped_and_a_low_level_raises_the_event_once()
    {
        var platform = new CPLLCSDKPlatformExtension();
        var relay = new SOLNOTECRelayDevice { hasBatteryLevel = true, batteryLevel = 130, batteryLevelReported = true };
        var adapter = new BatteryLevelAdapter(platform, relay);
        adapter.RegisterBatteryProperties();
        adapter.SetupChangeEvent(true);
        int raised = 0;
        // Counts raises of every event on the platform, on and off alike; the Single calls below
        // also require exactly one long and one bool property.
        foreach (var e in platform.Properties.Values.OfType<SOLNOTECEvent>()) e.Raised += _ => raised++;
        var level = platform.Properties.Values.OfType<SOLNOTECProperty<long>>().Single();
        var low = platform.Properties.Values.OfType<SOLNOTECProperty<bool>>().Single();

        // 130 is clamped to 100; low stays false, equal to the change event's starting flag, so
        // Update returns early and nothing is raised.
        adapter.RefreshBatteryState(true);
        Assert.Equal((100L, false, 0), (level.Value, low.Value, raised));

        relay.batteryLevel = 10;
        adapter.RefreshBatteryState(true);
        // The second refresh at 10 finds the flag already true, so the event has been raised only
        // once.
        adapter.RefreshBatteryState(true);
        Assert.Equal((10L, true, 1), (level.Value, low.Value, raised));

        relay.batteryLevel = 50;
        relay.batteryLevelReported = false;
        // With the level not reported, the published values stay as they were and no event
        // follows.
        adapter.RefreshBatteryState(true);
        Assert.Equal((10L, true, 1), (level.Value, low.Value, raised));
    }

    [Fact]
    public void A_device_without_a_battery_registers_nothing()
    {
        var platform = new CPLLCSDKPlatformExtension();
        var adapter = new BatteryLevelAdapter(platform, new SOLNOTECRelayDevice { batteryLevel = 10, batteryLevelReported = true });
        adapter.RegisterBatteryProperties();
        adapter.SetupChangeEvent(true);
        adapter.RefreshBatteryState(true);
        // hasBatteryLevel is left false, so no property or event is published.
        Assert.Empty(platform.Properties);
    }

    [Fact]
    public void A_relay_is_shown_as_a_light_kept_in_step_and_taken_off_again()
    {
        var platform = new CPLLCSDKPlatformExtension();
        var relay = new SOLNOTECRelayDevice { ID = "r1", isOn = true, isAvailable = true };
        var light = new RelayLightController(platform, relay);
        int changed = 0;
        platform.Entity.DefinitionChanged += (s, e) => changed++;
        bool On() => ((SOLNOTECProperty<bool>)platform.Properties[CPLLCSDKDeviceLight.cOn]).Value;

        light.SetActive(true);
        Assert.True(On());
        relay.isOn = false;
        light.Sync();
        Assert.False(On());
        // Activating an already active light leaves DefinitionChanged at one.
        light.SetActive(true);
        Assert.Equal(1, changed);

        // Deactivating takes every property off and changes the definition once; a second
        // deactivation does nothing.
        light.SetActive(false);
        Assert.Empty(platform.Properties);
        Assert.Equal(2, changed);
        light.SetActive(false);
        Assert.Equal(2, changed);
    }

    [Fact]
    public void The_interlocked_list_returns_the_mode_that_was_set()
    {
        var list = new CPLLCSDKDeviceListInterlock(new CPLLCSDKPlatformExtension(), new SOLNOTECListButtonsDevice { Name = "modes" }, "Mode", 3);
        // Current is empty until a mode is set.
        Assert.Equal(string.Empty, list.Current);
        list.setMode("Cool");
        Assert.Equal("Cool", list.Current);
    }
}
