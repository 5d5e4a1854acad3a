/*
 * Thin IOsServices wrapper that passes process lookup, process start and command-line queries
 * straight to Process and Environment.
 */
using System;
using System.Diagnostics;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class DotNetStdOsServices : IOsServices
    {
        public Process GetCurerntProcess()
        {
            return Process.GetCurrentProcess();
        }

        public Process Run(ProcessStartInfo startInfo)
        {
            return Process.Start(startInfo);
        }

        public string[] GetCurrentProcessCommandLineArgs()
        {
           // The first element is the program's own name, followed by the arguments.
           return Environment.GetCommandLineArgs();
        }
    }
}
