namespace App.Model.Config;

public class VersionModel
{
    /// <summary>
    /// Shape of version.json and of the latest-version response.
    /// </summary>
    public VersionNumberModel Version { get; set; } = new();

    public class VersionNumberModel
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Patch { get; set; }
    }
}
