using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class StatusBandTests
{
    [Fact]
    public void The_band_lists_open_groups_apart_from_those_on_budget()
    {
        var band = StatusBands.For(Snapshot(At("16:00")), ProtectionMode.Active);
        Assert.Equal(BandTone.Open, band.Tone);
        Assert.Equal(GatesCopy.OpenAndBudget(["play"], ["video", "create"]), band.Title);
        Assert.Equal("1:00:00", band.Count);
    }

    [Theory]
    [InlineData("16:50", ProtectionMode.Active, BandTone.Counting)]
    [InlineData("18:00", ProtectionMode.Active, BandTone.Held)]
    [InlineData("12:00", ProtectionMode.Active, BandTone.Held)]
    [InlineData("16:00", ProtectionMode.FailedOpen, BandTone.Held)]
    [InlineData("16:00", ProtectionMode.ScreenTimeOff, BandTone.Held)]
    [InlineData("16:00", ProtectionMode.TestingDisabled, BandTone.Counting)]
    public void The_band_tone_follows_the_window_and_the_protection_mode(string time, ProtectionMode mode, BandTone tone)
    {
        var band = StatusBands.For(Snapshot(At(time)), mode);
        Assert.Equal((tone, mode is ProtectionMode.FailedOpen or ProtectionMode.ScreenTimeOff, mode == ProtectionMode.TestingDisabled),
            (band.Tone, band.SaysProtectionOff, band.OffersTurnOn));
    }

    [Fact]
    public void Password_off_counts_down_to_its_return_and_a_chore_hold_names_its_chores()
    {
        var off = new PasswordScreenTimeOff(At("15:00"), At("16:15"), At("16:30"));
        Assert.Equal("30:00", StatusBands.For(Snapshot(At("16:00")), ProtectionMode.TestingDisabled, passwordOff: off).Count);
        Assert.Equal("26:30:00", StatusBands.For(Snapshot(At("16:00")), ProtectionMode.TestingDisabled, passwordOff: off with { ReturnAt = At("18:30", 4) }).Count);
        var held = StatusBands.For(Snapshot(At("07:30"), Chore("dishes", "07:10", "play"), Chore("bins", "07:20")), ProtectionMode.Active);
        Assert.Equal(BandTone.Held, held.Tone);
        Assert.Equal(["dishes"], held.HoldingChoreIds);
    }

    [Fact]
    public void Budgets_put_the_device_allowance_first_and_open_groups_are_those_the_gate_lets_through()
    {
        var snapshot = Snapshot(At("16:00")) with { Current = Status(At("16:00"), ("video", 25), ("__windowsTotal", 50)) };
        var lines = StatusBands.Budgets(snapshot, ProtectionMode.Active);
        Assert.Equal([new BudgetLine("windows", 70, 120, false), new BudgetLine("video", 15, 40, false)], lines);
        Assert.True(StatusBands.Budgets(snapshot, ProtectionMode.TestingDisabled)[1].NotCounting);
        Assert.Equal(["play", "video", "create", "essentials"], StatusBands.OpenForUse(snapshot));
        Assert.Equal(["school", "essentials"], StatusBands.OpenForUse(Snapshot(At("07:30"))));
    }
}
