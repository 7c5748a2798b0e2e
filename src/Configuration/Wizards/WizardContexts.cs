/*
 * Inputs of the configuration init and upgrade commands.
 */
namespace SpecSync.Configuration.Wizards;

#nullable enable

public class InitializeConfigContext
{
    public string? ProjectUrl { get; set; }
    public string? ConfigFilePath { get; set; }
}

public class ConfigUpgradeContext
{
    public string? ConfigFilePath { get; set; }
}
