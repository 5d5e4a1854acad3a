/*
 * Holds one device's configuration: its ID, name, start URL, and cleanup and connectivity flags.
 * The parameterless constructor takes the name from ReplayApp.MachineName and builds a new
 * 10-character ID with GenerateDeviceId. That method calls GetRandomSeed five times, and each call
 * sleeps 20 ms, so construction blocks for at least about 100 ms.
 */
using RenbeNex.Contracts;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace SelmeNex.Domain.Interfaces
{
    public class AppConfig : IAppConfig
    {
        public AppConfig()
            : this(GenerateDeviceId(), Services.Application.Remote.ReplayApp.MachineName)
        {
        }

        /// <summary>
        /// Starts true under either constructor, while ShouldCleanSafe starts false.
        /// </summary>
        public bool ShouldClean { get; set; } = true;

        public AppConfig(string id, string name)
        {
            DeviceId = id;
            DeviceName = name;
        }

        public string Sign { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string StartUrl { get; set; }
        public string StartupPath { get; set; }
        public bool ShouldCleanSafe { get; set; }
        public bool WasCleaned { get; set; }
        public bool EnableRemote { get; set; }
        public bool EnableOnline { get; set; }

        static string GenerateDeviceId()
        {
            var start = DateTime.Now;
            var ticks = start.Ticks;
            var ary_size = 10;
            var Ary = new string[ary_size];
            var strCharacters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            var ran = new Random(GetRandomSeed(ticks));

            // Randomly select 2 characters
            for (var i = 0; i < 2; ++i)
            {
                var index = ran.Next(0, strCharacters.Length);
                Ary[--ary_size] = strCharacters.Substring(index, 1);
            }

            // Randomly select 2 characters
            ran = new Random(GetRandomSeed(ticks));
            for (var i = 0; i < 2; ++i)
            {
                var index = ran.Next(0, strCharacters.Length);
                Ary[--ary_size] = strCharacters.Substring(index, 1);
            }

            // Randomly select 2 characters
            ran = new Random(GetRandomSeed(ticks));
            for (var i = 0; i < 2; ++i)
            {
                var index = ran.Next(0, strCharacters.Length);
                Ary[--ary_size] = strCharacters.Substring(index, 1);
            }

            // Randomly select 2 characters
            ran = new Random(GetRandomSeed(ticks));
            for (var i = 0; i < 2; ++i)
            {
                var index = ran.Next(0, strCharacters.Length);
                Ary[--ary_size] = strCharacters.Substring(index, 1);
            }

            // Randomly select 2 characters
            ran = new Random(GetRandomSeed(ticks));
            for (var i = 0; i < 2; ++i)
            {
                var index = ran.Next(0, strCharacters.Length);
                Ary[--ary_size] = strCharacters.Substring(index, 1);
            }

            var strResult = string.Join("", Ary);
            return strResult;
        }

        /// <summary>
        /// The seed is the current millisecond times the ticks elapsed since StartTicks, used only
        /// if the product fits in an int; otherwise int.TryParse sets iSeed to 0. Example:
        /// millisecond 345 after 200,000 elapsed ticks (20 ms) gives 69,000,000. The sleep makes
        /// the elapsed count grow between calls.
        /// </summary>
        static int GetRandomSeed(long StartTicks)
        {
            Thread.Sleep(20);
            var iSeed = DateTime.Now.Millisecond;
            Thread.Sleep(0);
            var ts = new TimeSpan(DateTime.Now.Ticks - StartTicks);
            int.TryParse($"{DateTime.Now.Millisecond * ts.Ticks}", out iSeed);
            return iSeed;
        }
    }
}
