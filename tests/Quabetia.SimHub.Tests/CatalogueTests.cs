/*
 * Checks which device catalogue the registry builds from the shipped JSON file, a local override
 * file, or neither. Each case copies the test output's DLLs into a fresh temporary folder, writes
 * the given catalogue text beside them, and runs a Probe in a new AppDomain whose application base
 * is that folder, so the catalogue is read afresh there. The probe returns the catalogue's source
 * label followed by one "id|name|brand|maximum instances" string per device, and each test
 * compares that whole array. The domain is unloaded before its folder is deleted.
 */
using System;
using System.IO;
using System.Linq;
using Quabetia.SimHub.Devices;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    /// <summary>
    /// The catalogue is read once per process from beside the plugin DLL, so each case runs in an
    /// application domain of its own over a copy of the build output.
    /// </summary>
    public class CatalogueTests
    {
        /// <summary>
        /// Deriving from MarshalByRefObject makes the caller hold a proxy, so Read runs inside the
        /// new domain and sees only that folder's catalogue files.
        /// </summary>
        public sealed class Probe : MarshalByRefObject
        {
            public string[] Read()
            {
                // One string per device with its fields joined by "|", so a whole catalogue
                // compares as a single string array.
                string[] devices = new QuabetiaDevicesRegistry().GetDevices()
                    .Select(d => d.DeviceTypeID + "|" + d.Name + "|" + d.Brand + "|" + d.MaximumInstances).ToArray();
                // The source label goes first: the shipped file name, both names joined by " + ",
                // or "built-in", as the tests below expect.
                return new[] { QuabetiaDeviceCatalogue.Source }.Concat(devices).ToArray();
            }
        }

        /// <summary>
        /// A null shipped or local text means that file is not written at all, so the catalogue has
        /// to cope with its absence.
        /// </summary>
        private static string[] ReadIn(string shipped, string local)
        {
            // The "N" format gives a GUID's 32 hex digits, so each call gets a folder of its own.
            string folder = Path.Combine(Path.GetTempPath(), "quabetia-catalogue-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only *.dll files are copied, so the catalogue files in the new folder come solely
            // from the two arguments.
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(folder, Path.GetFileName(dll)));
            if (shipped != null) File.WriteAllText(Path.Combine(folder, QuabetiaDeviceCatalogue.FileName), shipped);
            if (local != null) File.WriteAllText(Path.Combine(folder, QuabetiaDeviceCatalogue.LocalFileName), local);

            AppDomain domain = AppDomain.CreateDomain("catalogue", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                // The type is created by assembly and type name, so the new domain loads the test
                // assembly from the copied folder.
                Probe probe = (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
                return probe.Read();
            }
            finally
            {
                // The domain is unloaded first because it loaded the copied assemblies from the
                // folder that is deleted next.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        private static string Shipped
        {
            // The shipped catalogue that sits beside the test's own DLLs.
            get { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, QuabetiaDeviceCatalogue.FileName)); }
        }

        [Fact]
        public void ShippedFileNamesTheCoreF1()
        {
            // The shipped file alone yields the CORE F1 entry with at most 4 instances.
            Assert.Equal(new[] { "Quabetia.Devices.json", "8E1C2A64-3F5B-4D71-9A08-C6B2E4D7F310|CORE F1|Quabetia|4" },
                ReadIn(Shipped, null));
        }

        [Fact]
        public void LocalFileReplacesAndAddsWhileBadEntriesAreSkipped()
        {
            // The first entry reuses the shipped id in lower case with a new name and a limit of
            // 2. The second adds a device without MaximumInstances. The third has no Key, the
            // fourth repeats the second's id, and the fifth is also absent from the expected
            // result.
            string local = "{\"devices\":["
                + "{\"DeviceTypeId\":\"8e1c2a64-3f5b-4d71-9a08-c6b2e4d7f310\",\"Key\":\"CoreF1\",\"ProductName\":\"CORE F1 Rev B\",\"MaximumInstances\":2},"
                + "{\"DeviceTypeId\":\"11111111-0000-0000-0000-000000000001\",\"Key\":\"CoreGT\",\"ProductName\":\"CORE GT\"},"
                + "{\"DeviceTypeId\":\"11111111-0000-0000-0000-000000000002\",\"ProductName\":\"No key\"},"
                + "{\"DeviceTypeId\":\"11111111-0000-0000-0000-000000000001\",\"Key\":\"Again\",\"ProductName\":\"Same id\"},"
                + "{\"DeviceTypeId\":\"11111111-0000-0000-0000-000000000003\",\"Key\":\"Blank\",\"ProductName\":\"No panel\",\"HasScreen\":true}]}";

            // The lower-case id replaces the shipped upper-case entry, so ids are matched
            // regardless of case. A missing MaximumInstances becomes 1, and for a repeated id the
            // earlier entry is kept.
            Assert.Equal(new[]
            {
                "Quabetia.Devices.json + Quabetia.Devices.local.json",
                "8e1c2a64-3f5b-4d71-9a08-c6b2e4d7f310|CORE F1 Rev B|Quabetia|2",
                "11111111-0000-0000-0000-000000000001|CORE GT|Quabetia|1",
            }, ReadIn(Shipped, local));
        }

        [Fact]
        public void BuiltInListWhenNoFileGivesADevice()
        {
            // The shipped text is not JSON and the only local entry has no DeviceTypeId, so the
            // built-in list is used.
            Assert.Equal(new[] { "built-in", "8E1C2A64-3F5B-4D71-9A08-C6B2E4D7F310|CORE F1|Quabetia|4" },
                ReadIn("{ not json", "{\"devices\":[{\"Key\":\"NoId\",\"ProductName\":\"Nameless\"}]}"));
        }
    }
}
