using App.Core.Enums;

namespace App.Tests;

public class ConfigurationTests
{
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
        using var environment = new ProxyTestEnvironment(File.ReadAllText(ProxyTestEnvironment.ShippedFile("data/configuration.yml")), userYaml);

        var config = environment.CreateProxyService().GetConfig();

        Assert.Equal(["local-files", "user-group"], config.Groups.Select(g => g.Id));
        Assert.Equal(GroupStateEnum.On, config.Groups[0].State);
        Assert.Equal("Local Files", config.Groups[0].Name);
        Assert.Single(config.Groups[0].Overrides);
        Assert.True(config.Settings.Default.UseOverrides);
        Assert.Equal("file-server", Assert.Single(config.Apps).Id);
    }
}
