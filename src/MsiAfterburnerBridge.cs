/*
 * Reads hardware telemetry from a named shared-memory block published by another process and
 * returns it as a set of nullable readings. TryReadTelemetry opens the mapping read-only and
 * checks a header signature. It then walks a table of entries whose start, count and stride come
 * from that header. Each entry's name is matched against known labels, and its value is kept only
 * when it falls in a plausible range. Any exception, including a missing mapping, makes the call
 * return false.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

/// <summary>
/// Each property stays null unless a matching entry with an in-range value was found, so null means
/// absent rather than zero.
/// </summary>
public class MsiAfterburnerTelemetry
{
    public float? CpuTemperature { get; set; }
    public float? CpuClock { get; set; }
    public float? CpuPower { get; set; }
    public float? CpuUsage { get; set; }
    public float? GpuTemperature { get; set; }
    public float? GpuClock { get; set; }
    public float? GpuPower { get; set; }
    public float? GpuFanSpeed { get; set; }
    public float? RamUsageMb { get; set; }
}

public class MsiAfterburnerBridge
{
    private const string MapName = "MAHMSharedMemory";
    private const uint ExpectedSignature = 0x4D41484D; // "MAHM"

    public bool TryReadTelemetry(out MsiAfterburnerTelemetry telemetry)
    {
        // Assigned before the try so the out parameter is set on every return path, including the
        // catch; on failure callers get an object with all readings null.
        telemetry = new MsiAfterburnerTelemetry();
        try
        {
            // Try to open existing file mapping
            using var mmf = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
            // Offset 0 with size 0 maps a view of the whole mapping, so the header and entry
            // offsets below are read from its start.
            using var accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

            // Verify signature 'MAHM' at offset 0 (uint32)
            uint sig = accessor.ReadUInt32(0);
            if (sig != ExpectedSignature)
                return false;

            // Read offsets
            // Offset 8: DwEntryOffset (uint32)
            // Offset 12: EntriesCount (uint32)
            // Offset 16: EntrySize (uint32)
            uint entryOffset = accessor.ReadUInt32(8);
            uint entriesCount = accessor.ReadUInt32(12);
            uint entrySize = accessor.ReadUInt32(16);

            // A zero entry size would make every iteration reread the same entry, and a zero count
            // leaves nothing to read.
            if (entriesCount == 0 || entrySize == 0)
                return false;

            // Read entries
            byte[] entryBytes = new byte[260];
            long currentOffset = entryOffset;

            // If a name appears more than once, the last entry with an in-range value wins.
            for (int i = 0; i < entriesCount; i++)
            {
                // Read szSrcName (260 bytes at offset 0)
                accessor.ReadArray(currentOffset, entryBytes, 0, 260);
                int nullIdx = Array.IndexOf(entryBytes, (byte)0);
                // The name ends at the first zero byte, or spans all 260 bytes if there is none;
                // for example, "CPU usage" followed by zeros gives a length of 9.
                int strLen = nullIdx >= 0 ? nullIdx : 260;
                string srcName = Encoding.ASCII.GetString(entryBytes, 0, strLen);

                // Read Data (float at offset 1300)
                float data = accessor.ReadSingle(currentOffset + 1300);

                // Match names case-insensitively
                if (srcName.Equals("CPU temperature", StringComparison.OrdinalIgnoreCase))
                {
                    // Out-of-range readings leave the property null; for example, 0 or 150 is
                    // rejected here.
                    if (data > 0.0f && data < 130.0f)
                        telemetry.CpuTemperature = data;
                }
                else if (srcName.Equals("CPU clock", StringComparison.OrdinalIgnoreCase))
                {
                    if (data > 0.0f)
                        telemetry.CpuClock = data;
                }
                else if (srcName.Equals("CPU power", StringComparison.OrdinalIgnoreCase))
                {
                    if (data > 0.0f)
                        telemetry.CpuPower = data;
                }
                else if (srcName.Equals("CPU usage", StringComparison.OrdinalIgnoreCase))
                {
                    if (data >= 0.0f && data <= 100.0f)
                        telemetry.CpuUsage = data;
                }
                else if (srcName.Equals("GPU temperature", StringComparison.OrdinalIgnoreCase))
                {
                    if (data > 0.0f && data < 130.0f)
                        telemetry.GpuTemperature = data;
                }
                else if (srcName.Equals("Core clock", StringComparison.OrdinalIgnoreCase))
                {
                    if (data > 0.0f)
                        telemetry.GpuClock = data;
                }
                else if (srcName.Equals("Power", StringComparison.OrdinalIgnoreCase))
                {
                    if (data > 0.0f)
                        telemetry.GpuPower = data;
                }
                else if (srcName.Equals("Fan speed", StringComparison.OrdinalIgnoreCase))
                {
                    if (data >= 0.0f && data <= 100.0f)
                        telemetry.GpuFanSpeed = data;
                }
                else if (srcName.Equals("RAM usage", StringComparison.OrdinalIgnoreCase))
                {
                    if (data > 0.0f)
                        telemetry.RamUsageMb = data;
                }

                // Steps by the header's entry size rather than a fixed stride, so entries longer
                // than the fields read here are still skipped correctly.
                currentOffset += entrySize;
            }

            // Success needs at least one temperature; other readings alone give false even though
            // telemetry is still filled in.
            return telemetry.CpuTemperature.HasValue || telemetry.GpuTemperature.HasValue;
        }
        catch
        {
            // File mapping 'MAHMSharedMemory' not found or unreadable
            return false;
        }
    }
}
