namespace Pitlane
{
    /// <summary>How a check line weighs: only Bad blocks Ready.</summary>
    public enum Level { Ok, Info, Warn, Bad }

    public enum AddonState { Installed, Update, NotInstalled, NoCar, Unknown }

    /// <summary>What the download-page dialog ended with: File carries the archive's path.</summary>
    public enum PageChoice { Cancel, File, Backup }
}
