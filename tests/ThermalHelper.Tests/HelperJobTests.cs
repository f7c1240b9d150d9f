/*
 * Runs the built helper against hwmon folders written per test and checks its JSON status lines
 * and log lines. The checks cover how raw sensor files become reported values, and how commands on
 * standard input are written back into pwm files. Most tests read the next status line. After a
 * command, a test waits for the matching log line, or for a status line that shows the change,
 * because earlier lines still hold old values.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

public class HelperJobTests
{
    private const string FastPolling = """{"action":"set_poll_rate","rate_ms":200}""";

    /// <summary>
    /// Waiting for the logged rate makes sure the command took effect before the test reads any
    /// status line.
    /// </summary>
    private static HelperProcess Start(Dictionary<string, string> files)
    {
        var helper = new HelperProcess(files);
        helper.Send(FastPolling);
        helper.ReadLog("Polling interval updated to 200ms");
        return helper;
    }

    private static double[] Numbers(JsonElement array) => array.EnumerateArray().Select(e => e.GetDouble()).ToArray();

    [Fact]
    public void StatusReportCarriesCpuReadingsFanAndPump()
    {
        // Raw values are millidegrees, microwatts and hertz. 61500 / 1000 = 61.5 °C, 45200000 /
        // 1000000 = 45.2 W, and 3600000000 / 1000000 = 3600 MHz, reported as 3.6 GHz.
        using var helper = Start(new()
        {
            ["hwmon0/name"] = "k10temp",
            ["hwmon0/temp1_input"] = "61500",
            ["hwmon0/temp1_label"] = "Tctl",
            ["hwmon0/power1_input"] = "45200000",
            ["hwmon0/power1_label"] = "Package",
            ["hwmon0/freq1_input"] = "3600000000",
            ["hwmon0/freq1_label"] = "Core #1",
            ["hwmon0/freq2_input"] = "4000000000",
            ["hwmon0/freq2_label"] = "Core #2",
            ["hwmon0/freq3_input"] = "50000000",
            ["hwmon0/freq3_label"] = "Core #3",
            ["hwmon0/freq4_input"] = "4400000000",
            ["hwmon0/freq4_label"] = "Core #4",
            ["hwmon1/name"] = "nct6798",
            ["hwmon1/fan1_input"] = "1200",
            ["hwmon1/fan1_label"] = "CPU Fan",
            ["hwmon1/pwm1"] = "153",
            ["hwmon1/pwm1_label"] = "CPU Fan",
            ["hwmon1/fan2_input"] = "2000",
            ["hwmon1/fan2_label"] = "Pump",
            ["hwmon1/pwm2"] = "204",
            ["hwmon1/pwm2_label"] = "Pump"
        });

        var line = helper.ReadLine();

        Assert.Equal(61.5, line.GetProperty("cpuTemp").GetDouble());
        Assert.Equal(45.2, line.GetProperty("cpuPower").GetDouble());
        // Core #3 reads below the 100 MHz floor; the cores after it are still listed.
        Assert.Equal(4.0, line.GetProperty("cpuClockGhz").GetDouble());
        Assert.Equal(new[] { 3.6, 4.0, 4.4 }, Numbers(line.GetProperty("coreClocks")));
        Assert.Equal(1200, line.GetProperty("cpuFanRpm").GetDouble());
        // pwm values run from 0 to 255 and are divided by 2.55, so 153 gives 60% and 204 gives
        // 80%.
        Assert.Equal(60, line.GetProperty("cpuFanDuty").GetDouble());
        Assert.Equal(2000, line.GetProperty("pumpRpm").GetDouble());
        Assert.Equal(80, line.GetProperty("pumpDuty").GetDouble());
        // The fans labelled CPU Fan and Pump fill their own fields and stay out of the chassis
        // list.
        Assert.Empty(line.GetProperty("fans").EnumerateArray());
    }

    [Fact]
    public void ChassisFansListSpinningThenStoppedThenControlsWithoutFan()
    {
        using var helper = Start(new()
        {
            ["hwmon0/name"] = "nct6798",
            ["hwmon0/fan1_input"] = "900",
            ["hwmon0/fan1_label"] = "System Fan #1",
            ["hwmon0/pwm1"] = "128",
            ["hwmon0/fan2_input"] = "0",
            ["hwmon0/pwm3"] = "255"
        });

        var fans = helper.ReadLine().GetProperty("fans").EnumerateArray().ToArray();

        // fan1 reads 128 / 2.55 = 50.2, reported as 50, and its label System Fan #1 becomes
        // Chassis Fan 1. fan2 has no pwm file, so its control value is empty. pwm3 has no
        // fan3_input, so its speed is 0 and its duty is 255 / 2.55 = 100.
        Assert.Equal(
            new[] { "sys-fan-1 Chassis Fan 1 900 50", "sys-fan-2 Chassis Fan 2 0 ", "sys-fan-3 Chassis Fan 3 0 100" },
            fans.Select(f => $"{f.GetProperty("id")} {f.GetProperty("name")} {f.GetProperty("speed")} {f.GetProperty("ctrlValue")}"));
        // The id is the pwm sensor's identifier: the folder, then the lowercased sensor type, then
        // the number.
        Assert.Equal("/hwmon0/control/3", fans[2].GetProperty("hwId").GetString());
    }

    [Fact]
    public void DriveHealthComesFromLifeElseUsedElseSpare()
    {
        using var helper = Start(new()
        {
            ["hwmon0/name"] = "nvme",
            ["hwmon0/temp1_input"] = "41000",
            ["hwmon0/temp1_label"] = "Composite",
            ["hwmon0/level1_input"] = "90",
            ["hwmon0/level1_label"] = "Remaining Life",
            ["hwmon0/level2_input"] = "3",
            ["hwmon0/level2_label"] = "Percentage Used",
            ["hwmon1/name"] = "nvme",
            ["hwmon1/level1_input"] = "3",
            ["hwmon1/level1_label"] = "Percentage Used",
            ["hwmon1/level2_input"] = "100",
            ["hwmon1/level2_label"] = "Available Spare",
            ["hwmon2/name"] = "nvme",
            ["hwmon2/level1_input"] = "80",
            ["hwmon2/level1_label"] = "Available Spare"
        });

        var disks = helper.ReadLine().GetProperty("disks").EnumerateArray().ToArray();

        // hwmon0 has Remaining Life, so 90. hwmon1 has no life value but Percentage Used 3, so 100
        // - 3 = 97, and its spare of 100 is passed over. hwmon2 has only Available Spare, so 80.
        Assert.Equal(new[] { 90.0, 97, 80 }, disks.Select(d => d.GetProperty("healthPct").GetDouble()));
        Assert.Equal(41, disks[0].GetProperty("tempC").GetDouble());
        // A disk's id is its hardware identifier: a slash and the folder name.
        Assert.Equal("/hwmon1", disks[1].GetProperty("id").GetString());
    }

    [Fact]
    public void SetFanDrivesOneFanTheCpuFanAndAll()
    {
        using var helper = Start(new()
        {
            ["hwmon0/name"] = "nct6798",
            ["hwmon0/fan1_input"] = "900",
            ["hwmon0/fan1_label"] = "System Fan #1",
            ["hwmon0/pwm1"] = "128",
            ["hwmon0/fan2_input"] = "1100",
            ["hwmon0/fan2_label"] = "CPU Fan",
            ["hwmon0/pwm2"] = "128",
            ["hwmon0/pwm2_label"] = "CPU Fan"
        });
        helper.ReadLine();

        helper.Send("""{"action":"set_fan","id":"sys-fan-1","mode":"manual","speed":40}""");
        helper.ReadLog("SetSoftware on mapped");
        // Math.Round(40 * 255 / 100) = 102 goes into pwm1, and 1 into pwm1_enable puts it under
        // manual control.
        Assert.Equal(("102", "1"), (helper.Read("hwmon0/pwm1"), helper.Read("hwmon0/pwm1_enable")));

        helper.Send("""{"action":"set_fan","id":"sys-fan-1","mode":"auto"}""");
        helper.ReadLog("SetDefault on mapped");
        // Auto mode writes the chip's automatic mode, 2, back into pwm1_enable.
        Assert.Equal("2", helper.Read("hwmon0/pwm1_enable"));

        // cpu-fan-header reaches the pwm labelled CPU Fan. 30.4 * 255 / 100 = 77.52 is written as
        // 78, and 78 / 2.55 is about 30.6.
        helper.Send("""{"action":"set_fan","id":"cpu-fan-header","mode":"manual","speed":30.4}""");
        helper.ReadLog("to CPU fan");
        // pwm2 reads back as 31%; the requested duty is what is reported.
        helper.ReadLine(l => l.GetProperty("cpuFanDuty").GetDouble() == 30);
        Assert.Equal("1", helper.Read("hwmon0/pwm2_enable"));

        helper.Send("""{"action":"set_fan","id":"all","mode":"manual","speed":70}""");
        // Lines polled before this command still show the earlier duty, so the test waits for one
        // that shows 70.
        helper.ReadLine(l => l.GetProperty("fans")[0].GetProperty("ctrlValue").GetDouble() == 70);
        // 70 * 255 / 100 = 178.5, and Math.Round rounds halves to even, so pwm2 gets 178. The id
        // all also sets pwm1 to manual.
        Assert.Equal(("1", "178"), (helper.Read("hwmon0/pwm1_enable"), helper.Read("hwmon0/pwm2")));
    }

    [Fact]
    public void PollRateIsRaisedToItsFloorAndBadCommandsAreLogged()
    {
        using var helper = new HelperProcess(new());

        helper.Send("""{"action":"set_poll_rate","rate_ms":50}""");
        helper.ReadLog("Polling interval updated to 200ms");
        // A fractional rate_ms is not accepted; the listener logs an exception.
        helper.Send("""{"action":"set_poll_rate","rate_ms":250.5}""");
        helper.ReadLog("Command listener exception");
        helper.Send("not json");
        helper.ReadLog("Command listener exception");

        // Status lines still arrive after both failed commands.
        helper.ReadLine();
        helper.ReadLine();

        // At the end of input the listener stops; polling goes on without spinning a core.
        helper.CloseInput();
        // Less than 500 ms of processor time over the next second shows that the helper mostly
        // waits once its input has ended.
        var cpuTime = helper.CpuTime;
        Thread.Sleep(1000);
        helper.ReadLine();
        Assert.True(helper.CpuTime - cpuTime < TimeSpan.FromMilliseconds(500));
    }

    [Fact]
    public void WithoutSensorsTemperatureFallsBackAndDutyFollowsTheCurve()
    {
        using var helper = Start(new());

        var line = helper.ReadLine();

        // With no temperature sensor, 48 °C is reported, and the fan curve turns it into a 43%
        // duty.
        Assert.Equal(48, line.GetProperty("cpuTemp").GetDouble());
        Assert.Equal(43, line.GetProperty("cpuFanDuty").GetDouble());
    }

    [Fact]
    public void SigtermHandsTheControlBack()
    {
        using var helper = Start(new()
        {
            ["hwmon0/name"] = "nct6798",
            ["hwmon0/fan1_input"] = "900",
            ["hwmon0/pwm1"] = "128"
        });
        helper.ReadLine();
        helper.Send("""{"action":"set_fan","id":"sys-fan-1","mode":"manual","speed":40}""");
        helper.ReadLog("SetSoftware on mapped");

        // The kill command sends SIGTERM, whereas Process.Kill on Unix sends SIGKILL, which gives
        // the helper no chance to clean up.
        Process.Start("kill", $"-TERM {helper.Id}").WaitForExit();

        Assert.True(helper.WaitForExit());
        // On the way out, the fan that was set manually is handed back to automatic mode 2.
        Assert.Equal("2", helper.Read("hwmon0/pwm1_enable"));
    }
}
