using System;
using System.IO;
using System.Threading;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// Reads the stored CRC text from a file once, on the first GetCrc call.
    /// </summary>
    public class StoredAppCrcProvider : IStoredAppCrcProvider
    {
        private readonly Lazy<string> _crcLazy;

        public StoredAppCrcProvider(string crcFilePath)
        {
            // ExecutionAndPublication makes concurrent first calls read the file only once; a
            // failed read is logged and "notfound" is cached and returned from then on.
            _crcLazy = new Lazy<string>(() =>
                              {
                                  try
                                  {
                                      return File.ReadAllText(crcFilePath);
                                  }
                                  catch (Exception e)
                                  {
                                      Logger.LogDebug($"While looking up crc: {e}");
                                      return "notfound";
                                  }
                              }, LazyThreadSafetyMode.ExecutionAndPublication);
        }
        public string GetCrc()
        {
            return _crcLazy.Value;
        }
    }
}
