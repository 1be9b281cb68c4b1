/*
 * Holds one process-wide configuration tree, built with Microsoft.Extensions.Configuration from
 * in-memory pairs, JSON strings, a JSON file or a mix of these, and read through two static
 * getters. Callers must await one InitializeConfigStore overload before reading, because
 * Configuration stays null until then. Each overload builds a fresh tree and replaces the previous
 * one entirely, so nothing from an earlier call survives. Every overload wraps a failure in an
 * InvalidOperationException that carries only the original message text.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Drarano.Core
{
    public sealed class DraranoConfigStore
    {
        /// <summary>
        /// Null until an InitializeConfigStore call assigns it, and reassigned rather than merged
        /// on every later call.
        /// </summary>
        private IConfigurationRoot Configuration;
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance only once, even when several
        /// threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<DraranoConfigStore> lazy = new Lazy<DraranoConfigStore>(() => new DraranoConfigStore());

        public static DraranoConfigStore Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private DraranoConfigStore()
        {
            
        }

        /// <summary>
        /// Reads a flattened key from the current tree. Nested JSON values use colon paths such as
        /// "Db:Host", key matching ignores case, and a missing key yields null.
        /// </summary>
        public static string GetConfigValue(string Key)
        {
            return Instance.Configuration[Key];
        }

        /// <summary>
        /// GetSection never returns null for an unknown key; it returns an empty section whose
        /// Value is null.
        /// </summary>
        public static IConfigurationSection GetSectionValue(string key)
        {
            return Instance.Configuration.GetSection(key);
        }


        public async Task InitializeConfigStore(Dictionary<string, string> keyValuePairs)
        {
            try
            {
               var builder = new ConfigurationBuilder().AddInMemoryCollection(keyValuePairs);
                Configuration = builder.Build();
                // No real asynchronous work happens, so the method finishes synchronously and any
                // exception reaches the caller through the returned Task.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error in initialize config store with dictionary values " + ex.Message);
            }
          
        }

        public async Task InitializeConfigStore(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            try
            {

                var builder = new ConfigurationBuilder().AddInMemoryCollection(keyValuePairs);
                Configuration = builder.Build();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error in initialize config store with enumerable values " + ex.Message);
            }

        }

        public async Task InitializeConfigStore(string Jsonstring)
        {
            try
            {

                // A null string makes GetBytes throw, and malformed JSON fails at Build; both end
                // in the wrapped exception.
                var builder = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.Default.GetBytes(Jsonstring)));
                Configuration = builder.Build();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error in initialize config store with json string  " + ex.Message);
            }

        }

        public async Task InitializeConfigStore(FileInfo fileInfo)
        {
            try
            {

                // Given only a path, AddJsonFile treats the file as required, so a missing file
                // makes Build throw, and later edits to the file are not reloaded.
                var builder = new ConfigurationBuilder().AddJsonFile(fileInfo.FullName);

                Configuration = builder.Build();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error in initialize config store with json file path  " + ex.Message);
            }

        }

        public async Task InitializeConfigStore(List<string> Jsonstring)
        {
            try
            {

                var builder = new ConfigurationBuilder();

                // Sources are added in list order, and later ones override earlier ones: after
                // {"A":1} and then {"A":2}, key A reads "2". An empty list gives an empty tree.
                foreach (string jsonstr in Jsonstring)
                {
                    builder.AddJsonStream(new MemoryStream(Encoding.Default.GetBytes(jsonstr)));
                }
                Configuration = builder.Build();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error in initialize config store with json string  " + ex.Message);
            }

        }


        public async Task InitializeConfigStore(Dictionary<string, string> keyValuePairs, string Jsonstring)
        {
            try
            {

      
                // The JSON source is added after the dictionary, so a key present in both takes
                // its value from the JSON.
                var builder = new ConfigurationBuilder().AddInMemoryCollection(keyValuePairs).AddJsonStream(new MemoryStream(Encoding.Default.GetBytes(Jsonstring)));

                Configuration = builder.Build();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error in initialize config store with json dictionary keyValuePairs, string json string" + ex.Message);
            }

        }

        public async Task InitializeConfigStore(IEnumerable<KeyValuePair<string, string>> keyValuePairs, List<string> Jsonstring)
        {
            try
            {

                // The pairs come first and the JSON strings after them, so JSON values override
                // the pairs, and the last string wins.
                var builder = new ConfigurationBuilder().AddInMemoryCollection(keyValuePairs);

                foreach (string jsonstr in Jsonstring)
                {
                    builder.AddJsonStream(new MemoryStream(Encoding.Default.GetBytes(jsonstr)));
                }

                Configuration = builder.Build();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error in initialize config store with enumerable key value pairs, List of json string" + ex.Message);
            }

        }
    }
}
