/*
 * Describes a Windows service by display name, name, command line, executable and version; every
 * property starts as an empty string rather than null.
 */
using System;
namespace SelmeNex.Domain.Interfaces
{
    public class WindowsService
    {
        public string DisplayName { get; set; } = string.Empty;
        
        public string Name { get; set;} = string.Empty;
        
        public string CommandLine { get; set;} = string.Empty;
        
        public string Executable { get;set; } = string.Empty;
        
        public string Version { get; set;} = string.Empty;
    }
}
