using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>A start of the program as the README gives it, in a new game folder; quit on dispose.</summary>
    public class Run : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dc-test-" + Guid.NewGuid().ToString("N"));

        public Run(params string[] args)
        {
            var all = new System.Collections.Generic.List<string> { "--dir", Dir };
            all.AddRange(args);
            Assert.True(Example.Start.Load(all.ToArray()));
        }

        public string ConfigText => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "com.htfdirect.directconnect.cfg"));

        public void Dispose()
        {
            EngineLoop.Quit();
        }
    }
}
