namespace ObviLix.Core.Updates;

/// <summary>Whether the app checks for updates at startup: a small file under %LOCALAPPDATA%\ObviLix, on by default.</summary>
public static class UpdateCheckSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObviLix", "update_check.txt");

    public static bool CheckOnStartup
    {
        get => !File.Exists(FilePath) || File.ReadAllText(FilePath).Trim() != bool.FalseString;
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, value.ToString());
        }
    }
}
