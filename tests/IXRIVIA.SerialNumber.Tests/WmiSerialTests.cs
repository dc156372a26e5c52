/*
 * Checks SerialNumberFetcher's choice of serial against the DMI files under a root folder. For
 * each source, AssertChoice reads the matching file, passes it through
 * AugmentSerialNumberHeuristic, and expects GetAllViableSerialNumbers to hold that same value
 * under the source's name. It then expects the effective entry to be the first viable source in
 * Sources order, or a GUID when none is viable. One test runs this against the machine's own
 * files; the other writes a temporary tree, points the WMI provider's Root field at it, and
 * restores the field afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using IXRIVIA.SerialNumber;
using Xunit;

/// <summary>
/// The serial choice through WMI (the System.Management stand-in answers from the machine's DMI
/// data under its root folder).
/// </summary>
public class WmiSerialTests
{
    /// <summary>
    /// The order is the priority in which the effective serial is picked.
    /// </summary>
    private static readonly string[] Sources = { "baseboard", "bios", "enclosure", "csproduct", "uuid" };

    /// <summary>
    /// Returns the trimmed content of a DMI file, or null when the file does not exist.
    /// </summary>
    private static string Dmi(string root, string name)
    {
        var path = Path.Combine(root, "sys/class/dmi/id", name);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>
    /// Reaches the non-public static Root field of System.Management.WmiProvider through
    /// reflection, so a test can change where answers are read from.
    /// </summary>
    private static FieldInfo WmiRoot =>
        typeof(ManagementObjectSearcher).Assembly.GetType("System.Management.WmiProvider")
            .GetField("Root", BindingFlags.NonPublic | BindingFlags.Static);

    private static void AssertChoice(string root)
    {
        // Both bios and csproduct map to product_serial, and the uuid is compared in upper case.
        var raw = new Dictionary<string, string>
        {
            ["baseboard"] = Dmi(root, "board_serial"),
            ["bios"] = Dmi(root, "product_serial"),
            ["enclosure"] = Dmi(root, "chassis_serial"),
            ["csproduct"] = Dmi(root, "product_serial"),
            ["uuid"] = Dmi(root, "product_uuid")?.ToUpperInvariant()
        };

        // A fresh, empty cache, so that nothing stored earlier decides the answer.
        var all = SerialNumberFetcher.GetAllViableSerialNumbers(new MemoryPermanentCache());

        foreach (var source in Sources)
        {
            var viable = SerialNumberFetcher.AugmentSerialNumberHeuristic(raw[source]);
            // A value that is not viable matches whether the source is absent or maps to null.
            Assert.Equal(viable, all.TryGetValue(source, out var value) ? value : null);
        }
        // the first viable source in the order wins; with none, a fresh uuid
        var first = Sources.Select(source => all.TryGetValue(source, out var value) ? value : null).FirstOrDefault(v => v != null);
        if (first != null)
        {
            Assert.Equal(first, all["effective"]);
        }
        else
        {
            // With no viable source, the effective serial only has to parse as a GUID.
            Assert.True(Guid.TryParse(all["effective"], out _));
        }
    }

    [Fact]
    public void ViableSerialsAndTheEffectiveOneComeFromThisMachine()
    {
        // Reads the running machine's own DMI files, so the expected values differ from one
        // machine to the next.
        AssertChoice("/");
    }

    [Fact]
    public void FirstViableSourceInOrderWins_PlaceholdersAreSkipped()
    {
        var root = Path.Combine(Path.GetTempPath(), "wmi-serial-" + Guid.NewGuid().ToString("N"));
        var dmi = Directory.CreateDirectory(Path.Combine(root, "sys/class/dmi/id")).FullName;
        // The board serial is a placeholder, so baseboard drops out, and bios, next in order, wins
        // with "SYS 0042" filtered to SYS0042.
        File.WriteAllText(Path.Combine(dmi, "board_serial"), "To Be Filled By O.E.M.\n");
        File.WriteAllText(Path.Combine(dmi, "product_serial"), "SYS 0042\n");
        File.WriteAllText(Path.Combine(dmi, "chassis_serial"), "CH-77-A\n");
        File.WriteAllText(Path.Combine(dmi, "product_uuid"), "4c4c4544-0042-3010-8052-b4c04f4e4d31\n");
        // The current Root is kept so the outer finally block can restore it for other tests.
        var previous = WmiRoot.GetValue(null);
        WmiRoot.SetValue(null, root + "/");
        try
        {
            AssertChoice(root);
            var all = SerialNumberFetcher.GetAllViableSerialNumbers(new MemoryPermanentCache());
            Assert.False(all.ContainsKey("baseboard"));
            Assert.Equal("SYS0042", all["effective"]);

            // a source whose query throws (access denied, class missing) is passed over as well
            var extractors = (KeyValuePair<string, Func<string>>[]) typeof(SerialNumberFetcher)
                .GetField("SerialNumberExtractors", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The extractor array is static and shared, so its first entry is swapped in place and
            // put back in the inner finally block.
            var baseboard = extractors[0];
            // The replacement throws ManagementException, as a failing query would, and both entry
            // points must still settle on SYS0042.
            extractors[0] = new KeyValuePair<string, Func<string>>("baseboard", () => throw new ManagementException("Access denied"));
            try
            {
                Assert.Equal("SYS0042", SerialNumberFetcher.GetEffectiveSystemSerialNumber(new MemoryPermanentCache()));
                Assert.Equal("SYS0042", SerialNumberFetcher.GetAllViableSerialNumbers(new MemoryPermanentCache())["effective"]);
            }
            finally
            {
                extractors[0] = baseboard;
            }
        }
        finally
        {
            WmiRoot.SetValue(null, previous);
            Directory.Delete(root, true);
        }
    }
}
