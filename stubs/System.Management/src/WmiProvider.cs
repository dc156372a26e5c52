// Stand-in for System.Management (WMI): answers each Win32_* class the callers query, and the
// associations disk drive -> partition -> logical disk, from this machine's own data (/proc, /sys,
// /etc, DriveInfo, Environment). What the machine does not tell stays null.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Management
{
    /// <summary>One instance of a class with all its properties in the class's order.</summary>
    internal class WmiInstance
    {
        public WmiInstance(string className, object source, params object[] namesAndValues)
        {
            ClassName = className;
            Source = source;
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                Properties.Add(new KeyValuePair<string, object>((string) namesAndValues[i], namesAndValues[i + 1]));
            }
        }

        public string ClassName { get; }
        public object Source { get; }
        public List<KeyValuePair<string, object>> Properties { get; } = new List<KeyValuePair<string, object>>();

        public object Get(string name) =>
            Properties.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    internal static class WmiProvider
    {
        /// <summary>Root of the machine's files; tests may point it elsewhere.</summary>
        internal static string Root = "/";

        private static string ReadFile(string path)
        {
            try
            {
                var text = File.ReadAllText(Path.Combine(Root, path.TrimStart('/'))).Trim().TrimEnd('\0');
                return text.Length == 0 ? null : text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string[] ReadLines(string path) =>
            ReadFile(path)?.Split('\n') ?? new string[0];

        private static string Dmi(string name) => ReadFile("sys/class/dmi/id/" + name);

        public static IEnumerable<WmiInstance> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_baseboard":
                    return One(new WmiInstance("Win32_BaseBoard", null,
                        "SerialNumber", Dmi("board_serial"), "Manufacturer", Dmi("board_vendor"),
                        "Product", Dmi("board_name"), "Version", Dmi("board_version")));
                case "win32_bios":
                    return One(new WmiInstance("Win32_BIOS", null,
                        "SerialNumber", Dmi("product_serial"), "Manufacturer", Dmi("bios_vendor"),
                        "SMBIOSBIOSVersion", Dmi("bios_version"), "ReleaseDate", Dmi("bios_date")));
                case "win32_systemenclosure":
                    return One(new WmiInstance("Win32_SystemEnclosure", null,
                        "SerialNumber", Dmi("chassis_serial"), "Manufacturer", Dmi("chassis_vendor")));
                case "win32_computersystemproduct":
                    return One(new WmiInstance("Win32_ComputerSystemProduct", null,
                        "IdentifyingNumber", Dmi("product_serial"), "UUID", Dmi("product_uuid")?.ToUpperInvariant(),
                        "Name", Dmi("product_name"), "Vendor", Dmi("sys_vendor")));
                case "win32_computersystem":
                    return One(new WmiInstance("Win32_ComputerSystem", null,
                        "Name", Environment.MachineName, "Manufacturer", Dmi("sys_vendor"), "Model", Dmi("product_name"),
                        "TotalPhysicalMemory", MemInfo("MemTotal"),
                        "NumberOfLogicalProcessors", (uint) Environment.ProcessorCount));
                case "win32_operatingsystem":
                    return One(OperatingSystem());
                case "win32_processor":
                    return Processors();
                case "win32_physicalmemory":
                    return PhysicalMemory();
                case "win32_diskdrive":
                    return Disks().Select(DiskDrive);
                case "win32_diskpartition":
                    return Disks().SelectMany(d => d.Parts).Select(DiskPartition);
                case "win32_logicaldisk":
                    return LogicalDisks().Select(LogicalDisk);
                case "win32_useraccount":
                    return Users();
                case "win32_groupuser":
                    return GroupUsers();
                case "win32_product":
                    return Products();
                default:
                    throw new ManagementException("Invalid class");
            }
        }

        /// <summary>
        /// Only Win32_DiskDriveToDiskPartition started from a drive and
        /// Win32_LogicalDiskToPartition started from a partition are answered. Any other
        /// association, or one started from another kind of object, gives an empty result, whereas
        /// WMI returns the related instances.
        /// </summary>
        public static IEnumerable<ManagementObject> Related(ManagementObject obj, string relatedClass, string relationshipClass)
        {
            IEnumerable<WmiInstance> related;
            switch (relationshipClass.ToLowerInvariant())
            {
                case "win32_diskdrivetodiskpartition" when obj.Source is BlockDisk disk:
                    related = disk.Parts.Select(DiskPartition);
                    break;
                case "win32_logicaldisktopartition" when obj.Source is BlockPart part:
                    related = LogicalDisks().Where(m => m.Parts.Contains(part.Name)).Select(LogicalDisk);
                    break;
                default:
                    related = Enumerable.Empty<WmiInstance>();
                    break;
            }

            return related
                .Where(i => string.IsNullOrEmpty(relatedClass) || i.ClassName.Equals(relatedClass, StringComparison.OrdinalIgnoreCase))
                .Select(i => new ManagementObject(i.ClassName, i.Properties.Select(p => new PropertyData(p.Key, p.Value)).ToList(), i.Source));
        }

        private static IEnumerable<WmiInstance> One(WmiInstance instance) => new[] { instance };

        private static ulong? MemInfo(string key)
        {
            var line = ReadLines("proc/meminfo").FirstOrDefault(l => l.StartsWith(key + ":"));
            return line == null ? (ulong?) null : ulong.Parse(line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }

        private static Dictionary<string, string> KeyValues(string path, char separator)
        {
            var map = new Dictionary<string, string>();
            foreach (var line in ReadLines(path))
            {
                var at = line.IndexOf(separator);
                if (at > 0 && !map.ContainsKey(line.Substring(0, at).Trim()))
                {
                    map[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim().Trim('"');
                }
            }
            return map;
        }

        private static WmiInstance OperatingSystem()
        {
            var release = KeyValues("etc/os-release", '=');
            release.TryGetValue("PRETTY_NAME", out var name);
            release.TryGetValue("VERSION_ID", out var versionId);
            var btime = ReadLines("proc/stat").FirstOrDefault(l => l.StartsWith("btime "));
            var boot = btime == null
                ? null
                : ManagementDateTimeConverter.ToDmtfDateTime(DateTimeOffset.FromUnixTimeSeconds(long.Parse(btime.Substring(6).Trim())).LocalDateTime);
            var kernel = ReadFile("proc/sys/kernel/osrelease");
            // Unlike WMI, Version holds the kernel release and BuildNumber the VERSION_ID of
            // os-release. Manufacturer is always null and OperatingSystemSKU is always 0.
            return new WmiInstance("Win32_OperatingSystem", null,
                "Name", name, "Caption", name, "Manufacturer", null,
                "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                "Version", kernel, "BuildNumber", versionId,
                "OperatingSystemSKU", 0u, "LastBootUpTime", boot,
                "TotalVisibleMemorySize", MemInfo("MemTotal") / 1024, "FreePhysicalMemory", MemInfo("MemAvailable") / 1024);
        }

        private static IEnumerable<WmiInstance> Processors()
        {
            // /proc/cpuinfo has a block per logical processor; WMI lists one instance per socket.
            var blocks = (ReadFile("proc/cpuinfo") ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n').Where(l => l.Contains(":"))
                    .GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim())
                    .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim()))
                .ToList();
            string Field(Dictionary<string, string> b, string key) => b.TryGetValue(key, out var v) ? v : null;
            var sockets = blocks.GroupBy(b => Field(b, "physical id") ?? "0").ToList();
            var is64 = Environment.Is64BitOperatingSystem;
            return sockets.Select((socket, index) =>
            {
                var first = socket.First();
                var arm = first.ContainsKey("CPU implementer");
                ushort architecture = arm ? (ushort) (is64 ? 12 : 5) : (ushort) (is64 ? 9 : 0);
                var cores = uint.TryParse(Field(first, "cpu cores"), out var c) ? c : (uint) socket.Count();
                return new WmiInstance("Win32_Processor", null,
                    "DeviceID", "CPU" + index,
                    "Architecture", architecture,
                    "Caption", arm
                        ? $"ARM Family {Field(first, "CPU architecture")} Part {Field(first, "CPU part")}"
                        : $"{(is64 ? "x64" : "x86")} Family {Field(first, "cpu family")} Model {Field(first, "model")} Stepping {Field(first, "stepping")}",
                    "Manufacturer", Field(first, "vendor_id"),
                    "Name", Field(first, "model name"),
                    "NumberOfCores", cores,
                    "NumberOfLogicalProcessors", (uint) socket.Count(),
                    "SerialNumber", Field(first, "Serial"));
            }).ToList();
        }

        /// <summary>SMBIOS memory form factor codes to WMI's (SIMM 3 -> 7, DIMM 9 -> 8, SODIMM 13 -> 12, ...).</summary>
        private static readonly ushort[] SmbiosFormFactor = { 0, 1, 0, 7, 2, 1, 3, 4, 6, 8, 9, 1, 11, 12, 13, 8, 1 };

        private static IEnumerable<WmiInstance> PhysicalMemory()
        {
            // SMBIOS type 17 (memory device) records, as the kernel exposes them
            var entries = Path.Combine(Root, "sys/firmware/dmi/entries");
            if (!Directory.Exists(entries))
            {
                return Enumerable.Empty<WmiInstance>();
            }

            var list = new List<WmiInstance>();
            foreach (var dir in Directory.GetDirectories(entries, "17-*").OrderBy(d => d, StringComparer.Ordinal))
            {
                byte[] raw;
                try
                {
                    raw = File.ReadAllBytes(Path.Combine(dir, "raw"));
                }
                catch (Exception)
                {
                    continue;
                }
                if (raw.Length < 0x1C)
                {
                    continue;
                }

                var strings = Encoding.ASCII.GetString(raw, raw[1], raw.Length - raw[1]).Split('\0');
                string Str(int offset) => offset < raw[1] && raw[offset] > 0 && raw[offset] <= strings.Length ? strings[raw[offset] - 1].Trim() : null;
                var size = BitConverter.ToUInt16(raw, 0x0C);
                if (size == 0 || size == 0xFFFF)
                {
                    continue; // empty slot or unknown
                }
                ulong capacity = size == 0x7FFF && raw[1] >= 0x20
                    ? BitConverter.ToUInt32(raw, 0x1C) * 1024UL * 1024UL
                    : (size & 0x7FFFUL) * ((size & 0x8000) != 0 ? 1024UL : 1024UL * 1024UL);
                list.Add(new WmiInstance("Win32_PhysicalMemory", null,
                    "Capacity", capacity,
                    "DeviceLocator", Str(0x10),
                    "FormFactor", raw[0x0E] < SmbiosFormFactor.Length ? SmbiosFormFactor[raw[0x0E]] : (ushort) 0,
                    "Manufacturer", Str(0x17),
                    "PartNumber", Str(0x1A),
                    "SerialNumber", Str(0x18),
                    "Speed", raw[1] >= 0x17 ? (uint) BitConverter.ToUInt16(raw, 0x15) : 0u));
            }
            return list;
        }

        #region disks

        internal class BlockDisk
        {
            public string Name;
            public uint Index;
            public List<BlockPart> Parts = new List<BlockPart>();
        }

        internal class BlockPart
        {
            public BlockDisk Disk;
            public string Name;
            public uint Index;
            public ulong Size;
        }

        internal class Mount
        {
            public string Device;
            public string Point;
            public string FileSystem;
            public bool Network;
            public List<string> Parts = new List<string>();
        }

        private static ulong Sectors(string sysPath) =>
            ulong.TryParse(ReadFile(sysPath + "/size"), out var n) ? n * 512 : 0;

        private static List<Mount> Mounts()
        {
            var mounts = new List<Mount>();
            foreach (var fields in ReadLines("proc/mounts").Select(l => l.Split(' ')).Where(f => f.Length >= 3))
            {
                var point = fields[1].Replace("\\040", " ");
                var network = new[] { "nfs", "nfs4", "cifs", "smb3", "fuse.sshfs" }.Contains(fields[2]);
                if (!fields[0].StartsWith("/dev/") && !network)
                {
                    continue;
                }
                if (mounts.Any(m => m.Device == fields[0]))
                {
                    continue; // a bind mount of a volume already listed
                }

                var mount = new Mount { Device = fields[0], Point = point, FileSystem = fields[2], Network = network };
                if (!network)
                {
                    var name = DeviceName(fields[0]);
                    // device mapper volumes (LVM, LUKS) sit on the partitions listed as their slaves
                    var slaves = Path.Combine(Root, "sys/class/block", name, "slaves");
                    var under = Directory.Exists(slaves) ? Directory.GetFileSystemEntries(slaves).Select(Path.GetFileName).ToArray() : new string[0];
                    mount.Parts.AddRange(under.Length > 0 ? under : new[] { name });
                }
                mounts.Add(mount);
            }
            return mounts;
        }

        private static string DeviceName(string device)
        {
            var path = Path.Combine(Root, device.TrimStart('/'));
            try
            {
                // /dev/mapper/x and /dev/disk/by-*/x are links to the device node
                return Path.GetFileName(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), ReadLink(path))));
            }
            catch (Exception)
            {
                return Path.GetFileName(device);
            }
        }

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "readlink")]
        private static extern IntPtr NativeReadLink(string path, byte[] buffer, IntPtr size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = NativeReadLink(path, buffer, (IntPtr) buffer.Length).ToInt64();
            return length < 0 ? throw new IOException("not a link: " + path) : Encoding.UTF8.GetString(buffer, 0, (int) length);
        }

        internal static List<BlockDisk> Disks()
        {
            var blockRoot = Path.Combine(Root, "sys/block");
            var disks = new List<BlockDisk>();
            if (!Directory.Exists(blockRoot))
            {
                return disks;
            }

            var used = new HashSet<string>(Mounts().SelectMany(m => m.Parts));
            foreach (var dir in Directory.GetDirectories(blockRoot).OrderBy(d => d, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(dir);
                // physical drives only: loop, ram, zram and device-mapper nodes are not disk drives
                if (!Directory.Exists(Path.Combine(dir, "device")) || name.StartsWith("loop") || name.StartsWith("ram") || name.StartsWith("zram"))
                {
                    continue;
                }

                var disk = new BlockDisk { Name = name, Index = (uint) disks.Count };
                foreach (var partDir in Directory.GetDirectories(dir)
                             .Where(d => File.Exists(Path.Combine(d, "partition")))
                             .OrderBy(d => int.TryParse(ReadFile(d.Substring(Root.Length) + "/partition"), out var n) ? n : 0))
                {
                    disk.Parts.Add(new BlockPart { Disk = disk, Name = Path.GetFileName(partDir), Index = (uint) disk.Parts.Count, Size = Sectors(partDir.Substring(Root.Length)) });
                }
                // a file system made on the whole drive is its one partition
                if (disk.Parts.Count == 0 && used.Contains(name))
                {
                    disk.Parts.Add(new BlockPart { Disk = disk, Name = name, Index = 0, Size = Sectors("sys/block/" + name) });
                }
                disks.Add(disk);
            }
            return disks;
        }

        private static WmiInstance DiskDrive(BlockDisk disk)
        {
            var sys = "sys/block/" + disk.Name;
            var removable = ReadFile(sys + "/removable") == "1";
            string real;
            try
            {
                real = Path.GetFullPath(Path.Combine(Root, sys, ReadLink(Path.Combine(Root, sys))));
            }
            catch (Exception)
            {
                real = sys;
            }
            var interfaceType = real.Contains("/usb") ? "USB" : real.Contains("/ata") ? "IDE" : "SCSI";
            var capabilities = removable
                ? new[] { "Random Access", "Supports Writing", "Supports Removable Media" }
                : new[] { "Random Access", "Supports Writing" };
            // DeviceID is the device path such as /dev/sda, not WMI's \\.\PHYSICALDRIVE0 form.
            // MediaLoaded is always true, even for a removable drive with no media.
            return new WmiInstance("Win32_DiskDrive", disk,
                "DeviceID", "/dev/" + disk.Name,
                "Index", disk.Index,
                "Caption", ReadFile(sys + "/device/model") ?? disk.Name,
                "CapabilityDescriptions", capabilities,
                "InterfaceType", interfaceType,
                "Manufacturer", ReadFile(sys + "/device/vendor"),
                "MediaLoaded", true,
                "MediaType", removable ? "Removable Media" : "Fixed hard disk media",
                "Model", ReadFile(sys + "/device/model"),
                "Partitions", (uint) disk.Parts.Count,
                "SerialNumber", ReadFile(sys + "/serial") ?? ReadFile(sys + "/device/serial"),
                "Size", Sectors(sys));
        }

        private static WmiInstance DiskPartition(BlockPart part)
        {
            var mounts = Mounts().Where(m => m.Parts.Contains(part.Name)).Select(m => m.Point).ToList();
            var hasBoot = Mounts().Any(m => m.Point == "/boot");
            // Type is always null and PrimaryPartition always true, whereas WMI reports the
            // partition's type text and whether it is primary. Bootable is taken from the mounts
            // rather than from a boot flag: it is true for the partition holding /boot or
            // /boot/efi, or the one holding / when nothing is mounted at /boot.
            return new WmiInstance("Win32_DiskPartition", part,
                "DeviceID", $"Disk #{part.Disk.Index}, Partition #{part.Index}",
                "DiskIndex", part.Disk.Index,
                "Index", part.Index,
                "Name", $"Disk #{part.Disk.Index}, Partition #{part.Index}",
                "Type", null,
                "Bootable", mounts.Contains("/boot") || mounts.Contains("/boot/efi") || (!hasBoot && mounts.Contains("/")),
                "PrimaryPartition", true,
                "Size", part.Size);
        }

        private static List<Mount> LogicalDisks() => Mounts();

        private static string LinkName(string folder, string device)
        {
            var dir = Path.Combine(Root, folder);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            var name = DeviceName(device);
            return Directory.GetFileSystemEntries(dir)
                .Where(link => DeviceName(link.Substring(Root.Length - 1)) == name)
                .Select(Path.GetFileName)
                .FirstOrDefault();
        }

        private static WmiInstance LogicalDisk(Mount mount)
        {
            var removable = mount.Parts.Any(p => Disks().Any(d => d.Parts.Any(x => x.Name == p) &&
                                                                   ReadFile("sys/block/" + d.Name + "/removable") == "1"));
            var cd = mount.Parts.Any(p => p.StartsWith("sr"));
            uint driveType = mount.Network ? 4u : cd ? 5u : removable ? 2u : 3u;
            ulong? size = null, free = null;
            try
            {
                var drive = new DriveInfo(mount.Point);
                size = (ulong) drive.TotalSize;
                free = (ulong) drive.TotalFreeSpace;
            }
            catch (Exception)
            {
                // an unreadable mount tells no sizes
            }
            // DeviceID and Name are the mount point, not WMI's drive letter. VolumeSerialNumber is
            // the name of the by-uuid link rather than WMI's volume serial. Compressed is always
            // false.
            return new WmiInstance("Win32_LogicalDisk", mount,
                "DeviceID", mount.Point,
                "Compressed", false,
                "Description", driveType == 4 ? "Network Connection" : driveType == 5 ? "CD-ROM Disc" : driveType == 2 ? "Removable Disk" : "Local Fixed Disk",
                "DriveType", driveType,
                "FileSystem", mount.FileSystem,
                "FreeSpace", free,
                "MediaType", driveType == 3 ? 12u : driveType == 2 ? 11u : 0u,
                "Name", mount.Point,
                "ProviderName", mount.Network ? mount.Device : null,
                "Size", size,
                "VolumeName", mount.Network ? null : LinkName("dev/disk/by-label", mount.Device),
                "VolumeSerialNumber", mount.Network ? null : LinkName("dev/disk/by-uuid", mount.Device));
        }

        #endregion

        #region users and products

        private static List<string[]> Passwd() =>
            ReadLines("etc/passwd").Select(l => l.Split(':')).Where(f => f.Length >= 7).ToList();

        private static IEnumerable<WmiInstance> Users()
        {
            var shadow = ReadLines("etc/shadow").Select(l => l.Split(':')).Where(f => f.Length >= 2)
                .GroupBy(f => f[0]).ToDictionary(g => g.Key, g => g.First()[1]);
            var domain = Environment.MachineName;
            // Lockout is always false. Disabled is true when the shadow hash starts with '!' or
            // the shell ends in nologin or /false, whereas WMI reads both values from the
            // account's flags.
            return Passwd().Select(f => new WmiInstance("Win32_UserAccount", null,
                "Name", f[0],
                "Domain", domain,
                "Caption", domain + "\\" + f[0],
                "FullName", f[4].Split(',')[0],
                // a locked password or a shell that refuses logins is a disabled account
                "Disabled", (shadow.TryGetValue(f[0], out var hash) && hash.StartsWith("!")) || f[6].EndsWith("nologin") || f[6].EndsWith("/false"),
                "Lockout", false,
                "LocalAccount", true)).ToList();
        }

        private static IEnumerable<WmiInstance> GroupUsers()
        {
            var domain = Environment.MachineName;
            var groups = ReadLines("etc/group").Select(l => l.Split(':')).Where(f => f.Length >= 4).ToList();
            var pairs = new List<Tuple<string, string>>();
            foreach (var user in Passwd())
            {
                var primary = groups.FirstOrDefault(g => g[2] == user[3]);
                if (primary != null)
                {
                    pairs.Add(Tuple.Create(primary[0], user[0]));
                }
            }
            foreach (var group in groups)
            {
                pairs.AddRange(group[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(member => Tuple.Create(group[0], member.Trim())));
            }
            return pairs.Distinct().Select(p => new WmiInstance("Win32_GroupUser", null,
                "GroupComponent", $"\\\\{domain}\\root\\cimv2:Win32_Group.Domain=\"{domain}\",Name=\"{p.Item1}\"",
                "PartComponent", $"\\\\{domain}\\root\\cimv2:Win32_UserAccount.Domain=\"{domain}\",Name=\"{p.Item2}\"")).ToList();
        }

        private static IEnumerable<WmiInstance> Products()
        {
            // the installed packages of the system's package manager
            var products = new List<WmiInstance>();
            foreach (var stanza in (ReadFile("var/lib/dpkg/status") ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = stanza.Split('\n').Where(l => !l.StartsWith(" ") && l.Contains(": "))
                    .GroupBy(l => l.Substring(0, l.IndexOf(':')))
                    .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 2));
                if (fields.TryGetValue("Status", out var status) && status.EndsWith(" installed") && fields.ContainsKey("Package"))
                {
                    fields.TryGetValue("Version", out var version);
                    fields.TryGetValue("Maintainer", out var vendor);
                    // LocalPackage is always null, unlike WMI's path to the cached installer
                    // package. Vendor holds the package's Maintainer field.
                    products.Add(new WmiInstance("Win32_Product", null,
                        "Name", fields["Package"], "Version", version, "Vendor", vendor, "LocalPackage", null));
                }
            }
            return products;
        }

        #endregion
    }
}
