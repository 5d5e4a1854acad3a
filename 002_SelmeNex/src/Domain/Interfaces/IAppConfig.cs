namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The device configuration as stored: readable and signed.
    /// </summary>
    public interface IAppConfig : IReadOnlyAppConfig, ISignedConfig
    {
    }
}
