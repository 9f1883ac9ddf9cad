using System;
using System.Collections.Generic;
using System.Linq;
using EvlaBex;
using Microsoft.Win32;
using Xunit;

// The settings key and the client's pipe are one for the whole machine: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Each test starts with no settings, and the key is put back as it was found.
    /// </summary>
    public abstract class RegistryTest : IDisposable
    {
        private readonly Dictionary<string, Tuple<object, RegistryValueKind>> found;

        protected RegistryTest()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(LoginSettings.WINLOGON_KEY))
            {
                found = key?.GetValueNames().ToDictionary(name => name, name => Tuple.Create(key.GetValue(name), key.GetValueKind(name)));
            }
            LoginSettings.DeleteSettings();
        }

        public virtual void Dispose()
        {
            LoginSettings.DeleteSettings();
            if (found == null) return;
            using (var key = Registry.LocalMachine.CreateSubKey(LoginSettings.WINLOGON_KEY))
            {
                foreach (var value in found) key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
            }
        }
    }
}
