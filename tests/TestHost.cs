using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Template.Tests
{
    /// <summary>Gives each test a persistent data folder of its own (the stand-ins keep static state, so tests run one at a time).</summary>
    public abstract class TestHost : IDisposable
    {
        /// <summary>The test's persistent data folder.</summary>
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "template-tests", Guid.NewGuid().ToString("N"));

        /// <summary>Points the engine at the test's folder.</summary>
        protected TestHost()
        {
            Application.persistentDataPath = DataPath;
        }

        /// <summary>Creates the initialiser and sets it going, as Unity would.</summary>
        protected static TemplateInitialiser Start()
        {
            TemplateInitialiser initialiser = new TemplateInitialiser();
            initialiser.Start();
            return initialiser;
        }

        /// <summary>Removes the test's folder.</summary>
        public virtual void Dispose()
        {
            if (Directory.Exists(DataPath))
            {
                Directory.Delete(DataPath, true);
            }
        }
    }
}
