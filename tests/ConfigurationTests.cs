using App.Core.Enums;
using App.Model.Config;
using App.Service.Config;

namespace App.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// {0} is the default url. The group starts On with a single CONTENT override for GET /mocked.
    /// </summary>
    private const string BaseYaml = """
        settings:
          default:
            url: {0}
            useOverrides: true
        groups:
          - id: mocks
            name: Mocks
            state: On
            overrides:
              - id: mock
                method: GET
                path: /mocked
                type: CONTENT
                value: mocked
        """;

    [Fact]
    public void ShippedConfigurationIsMergedWithTheUserFile()
    {
        var userYaml = """
            groups:
              - id: local-files
                state: On
              - id: user-group
                name: User Group
                state: Off
            """;
        // The user file switches local-files On and adds user-group. The shipped name, overrides,
        // settings and apps must survive the merge.
        using var environment = new ProxyTestEnvironment(File.ReadAllText(ProxyTestEnvironment.ShippedFile("data/configuration.yml")), userYaml);

        var config = environment.CreateProxyService().GetConfig();

        // Shipped groups come first, in their order, and groups found only in the user file
        // follow.
        Assert.Equal(["local-files", "user-group"], config.Groups.Select(g => g.Id));
        Assert.Equal(GroupStateEnum.On, config.Groups[0].State);
        Assert.Equal("Local Files", config.Groups[0].Name);
        Assert.Single(config.Groups[0].Overrides);
        Assert.True(config.Settings.Default.UseOverrides);
        Assert.Equal("file-server", Assert.Single(config.Apps).Id);
    }

    [Fact]
    public async Task SaveWritesOnlyTheChangedGroupAndIsReadBack()
    {
        using var environment = new ProxyTestEnvironment(string.Format(BaseYaml, "http://127.0.0.1:9/"));
        var service = environment.CreateProxyService();
        var config = service.GetConfig();
        config.Groups[0].State = GroupStateEnum.Off;

        // Save writes only what differs from configuration.yml, and writes it into
        // configuration.local.yml.
        await service.Save(config);

        // Only the id and the changed state are written. Off serialises as its numeric value 0.
        Assert.Equal("groups:\n- id: mocks\n  state: 0\n", File.ReadAllText(environment.DataPath("configuration.local.yml")));
        var reloaded = environment.CreateProxyService().GetConfig();
        Assert.Equal(GroupStateEnum.Off, reloaded.Groups[0].State);
        Assert.Equal("Mocks", reloaded.Groups[0].Name);

        // These host overrides have no ids. They must not appear in the diff, which stays byte for
        // byte the same.
        const string hostWithOverridesWithoutIds = "  hosts:\n    - host: http://127.0.0.1:9/\n      domains: [127.0.0.1]\n      overrides:\n        - { method: GET, path: /a }\n        - { method: GET, path: /b }\n";
        using var hostEnvironment = new ProxyTestEnvironment(string.Format(BaseYaml, "http://127.0.0.1:9/").Replace("groups:", hostWithOverridesWithoutIds + "groups:"));
        var hostService = hostEnvironment.CreateProxyService();
        var hostConfig = hostService.GetConfig();
        hostConfig.Groups[0].State = GroupStateEnum.Off;

        await hostService.Save(hostConfig);

        Assert.Equal("groups:\n- id: mocks\n  state: 0\n", File.ReadAllText(hostEnvironment.DataPath("configuration.local.yml")));
    }

    [Fact]
    public async Task GroupOverridesApplyOnlyWhileTheGroupIsOn()
    {
        await using var target = new TargetServer();
        using var environment = new ProxyTestEnvironment(string.Format(BaseYaml, target.Url));
        var service = environment.CreateProxyService();

        var whileOn = await service.Handle(ProxyTestEnvironment.Request("GET", "/mocked"));
        var config = service.GetConfig();
        config.Groups[0].State = GroupStateEnum.Off;
        await service.Save(config);
        // A fresh service reads the saved file. With the group Off, /mocked is forwarded to
        // TargetServer, which answers 201.
        var whileOff = await environment.CreateProxyService().Handle(ProxyTestEnvironment.Request("GET", "/mocked"));

        Assert.Equal("mocked", whileOn!.GetContent());
        Assert.Equal(201, whileOff!.StatusCode);
    }

    [Fact]
    public async Task BackupIsCreatedListedAndRestored()
    {
        // The user file already sets mocks to Off (0) before the first backup is taken.
        using var environment = new ProxyTestEnvironment(string.Format(BaseYaml, "http://127.0.0.1:9/"), "groups:\n- id: mocks\n  state: 0\n");
        var service = environment.CreateProxyService();
        service.CreateConfigBackup();
        var backup = Assert.Single(service.GetConfigBackups());
        // The pause of over a second keeps the backup made during restore apart from the first
        // one.
        Thread.Sleep(1100);
        var config = service.GetConfig();
        config.Groups[0].State = GroupStateEnum.Auto;
        await service.Save(config);

        // Restore first backs up the current file (state Auto, written as 2) and then returns the
        // restored config.
        var restored = await service.RestoreConfigBackup(backup);

        Assert.Equal(GroupStateEnum.Off, restored.Groups[0].State);
        var backups = service.GetConfigBackups();
        // Backups are listed newest first, so backups[1] is the one that was restored.
        Assert.Equal(2, backups.Count);
        Assert.Equal(backup, backups[1]);
        Assert.Contains("state: 2", File.ReadAllText(environment.DataPath(backups[0])));
        // Restoring a backup name that is not on disk throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.RestoreConfigBackup("configuration.user-missing.yml"));
    }

    [Fact]
    public void MergeJoinsCollectionsByIdWithUserValuesOverBaseAndAnUnchangedCopyHasNoDiff()
    {
        var merger = new ConfigurationMergerService();
        var baseConfig = new ConfigModel
        {
            Settings = new ConfigSettingsModel { Default = new ConfigSettingsDefaultModel { Url = "http://base/", Port = 80 } },
            Groups =
            [
                new ConfigGroupModel { Id = "a", Name = "A", State = GroupStateEnum.On },
                new ConfigGroupModel { Id = "b", Name = "B", Section = "S", State = GroupStateEnum.On }
            ]
        };
        var userConfig = new ConfigModel
        {
            Groups = [new ConfigGroupModel { Id = "b", Name = "Renamed" }, new ConfigGroupModel { Id = "c", Name = "C" }]
        };

        // Groups are joined by Id. Base order comes first and user-only groups are appended. User
        // values win, and fields the user leaves unset keep the base value, so b keeps Section S
        // and state On.
        var merged = merger.MergeConfigurations(baseConfig, userConfig);

        Assert.Equal(["a", "b", "c"], merged.Groups.Select(g => g.Id));
        Assert.Equal(("Renamed", "S", GroupStateEnum.On), (merged.Groups[1].Name, merged.Groups[1].Section, merged.Groups[1].State));
        Assert.Equal("http://base/", merged.Settings.Default.Url);
        // Merging with an empty user config and then diffing against the base must yield no
        // changes.
        Assert.Empty(merger.GenerateUserConfigFromChanges(baseConfig, merger.MergeConfigurations(baseConfig, new ConfigModel()))!);
    }

    [Fact]
    public void MissingGroupIdIsGivenAndDuplicateIdRefused()
    {
        // {0} is the id of the second group.
        const string yaml = "settings:\n  default:\n    url: http://127.0.0.1:9/\ngroups:\n  - id: same\n  - id: {0}\n";
        using (var environment = new ProxyTestEnvironment(string.Format(yaml, "''")))
        {
            // An empty id is replaced with a generated one.
            Assert.False(string.IsNullOrEmpty(environment.CreateProxyService().GetConfig().Groups[1].Id));
        }

        using (var environment = new ProxyTestEnvironment(string.Format(yaml, "same")))
        {
            // A repeated id makes construction throw, with the id named in the message.
            var exception = Assert.Throws<Exception>(environment.CreateProxyService);
            Assert.Contains("Duplicate group ID found: same", exception.Message);
        }
    }
}
