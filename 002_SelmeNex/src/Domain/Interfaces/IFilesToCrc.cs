namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Files whose checksum is checked, relative to RootPath.
    /// </summary>
    public interface IFilesToCrcCfg
    {
        string RootPath { get; }
        IFilesToCrcProvider[] CrcProviders { get; }
    }

    public interface IFilesToCrcProvider
    {
        string[] FileToCrc { get; }
    }
}
