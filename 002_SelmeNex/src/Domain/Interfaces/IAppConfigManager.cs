using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Loads a config file once and saves every change made through Modify.
    /// </summary>
    public interface IAppConfigManager<TConfig, TGetConfig>
    {
        string Fullname { get; }
        TGetConfig Get();
        void Modify(Action<TConfig> modifier);
    }
}
