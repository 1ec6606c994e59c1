using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class AppClassifierTests
{
    static readonly AppClassifier Classifier = AppClassifier.FromStatus("""
        { "clusterMaps": [
            { "cluster": "play", "windowsExecutables": ["Minecraft.exe"], "windowsPublishers": ["Mojang"] },
            { "cluster": "PLAY", "windowsExecutables": ["roblox.exe"] },
            { "cluster": "video", "windowsExecutables": ["C:\\Apps\\vlc.exe"], "windowsPublishers": ["VideoLAN"] },
            { "cluster": "create", "windowsExecutables": ["paint.exe"] },
            { "cluster": "banned", "windowsExecutables": ["cheat.exe", "cheat"], "windowsPublishers": ["CheatCo"] },
            { "cluster": "school", "windowsPublishers": ["Mojang", "Pearson"] } ] }
        """);

    [Theory]
    [InlineData("gates.desktop.exe", "", "tempo")]
    [InlineData("TaskMgr.exe", "", "essentials")]
    [InlineData("ROBLOX.EXE", "Roblox", "play")]
    [InlineData("MinecraftLauncher.exe", "Mojang", "play")]
    [InlineData("vlc.exe", "VideoLAN", "other")]
    [InlineData("paint.exe", "", "other")]
    [InlineData("cheat.exe", "", "banned")]
    [InlineData("cheat-installer.exe", "CheatCo", "other")]
    [InlineData("unknown.exe", " ", "other")]
    public void Apps_are_filed_by_name_then_by_publisher(string executable, string publisher, string cluster)
    {
        Assert.Equal(cluster, Classifier.Classify(executable, publisher));
    }

    [Fact]
    public void Only_valid_named_rules_file_an_app()
    {
        Assert.Equal([true, true, false, false], new[] { "cheat.exe", "Minecraft.exe", "vlc.exe", "explorer.exe" }.Select(Classifier.IsFiled));
        Assert.Equal("other", AppClassifier.FromStatus("{}").Classify("Minecraft.exe", "Mojang"));
        var crowded = new AppClassifier([new ClusterRule("play", Enumerable.Range(0, 11).Select(index => $"g{index}.exe").ToArray(), [])]);
        Assert.False(crowded.IsFiled("g0.exe"));
    }

    [Fact]
    public void The_allowed_apps_are_those_the_gate_leaves_open()
    {
        AppChoiceCandidate[] candidates =
            [new(1, "Minecraft", "Mojang", "Minecraft.exe"), new(2, "Homework", "Pearson", "reader.exe"), new(3, "Cheat", "", "cheat.exe"),
             new(4, "Explorer", "", "explorer.exe"), new(5, "Time Gates", "", "Gates.Desktop.exe")];
        var now = At("15:30");
        Assert.Equal([new(1, "Minecraft", "play"), new(4, "Explorer", "essentials"), new AllowedAppChoice(5, "Time Gates", "tempo")],
            AppChoicePolicy.Allowed(candidates, Classifier, Status(now), now, ProtectionMode.Active, Policy));
        Assert.Equal(5, AppChoicePolicy.Allowed(candidates, Classifier, Status(now), now, ProtectionMode.Active, Policy, now.AddMinutes(5)).Count);
    }
}
