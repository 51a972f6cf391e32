using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Agent.Crypto;

/// <summary>
/// What walking the audit chain found. <see cref="FirstSequence"/> is the oldest record still in the
/// file; <see cref="AnchoredAtGenesis"/> says that record is nº 1 and links to the genesis hash.
/// </summary>
public sealed record VaultAuditVerification(long RecordsRead, long LinksVerified, long FirstSequence, bool AnchoredAtGenesis);

/// <summary>The last audit record: its sequence and hash; sequence 0 and the genesis hash when empty.</summary>
public sealed record VaultAuditHead(long Sequence, string Hash);

/// <summary>
/// The vault's audit: one line per record, <c>sequence, time, event, detail, previous hash, hash</c>
/// separated by tabs, where hash is the hex SHA-256 of the first five fields. Each record carries
/// the hash of the one before it, so changing, dropping or reordering a record breaks the chain.
/// </summary>
internal static class VaultAuditLog
{
    public const string FileName = ".audit";
    public static readonly string Genesis = new('0', 64);
    private const int TailBytes = 8192;

    public static void Append(string directory, DateTimeOffset at, string evt, string detail)
    {
        var path = Path.Combine(directory, FileName);
        // The read of the head and the append happen under one exclusive open, so the service and
        // the CLI never chain two records to the same head.
        using var stream = OpenExclusive(path);
        var head = HeadOf(stream);
        var body = string.Join('\t',
            (head.Sequence + 1).ToString(CultureInfo.InvariantCulture),
            at.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            Clean(evt), Clean(detail), head.Hash);
        stream.Seek(0, SeekOrigin.End);
        stream.Write(Encoding.UTF8.GetBytes(body + '\t' + HashOf(body) + '\n'));
        stream.Flush(flushToDisk: true);
    }

    public static VaultAuditHead ReadHead(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
        {
            return new VaultAuditHead(0, Genesis);
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return HeadOf(stream);
    }

    /// <summary>
    /// Walks every record still in the file; throws <see cref="CryptographicException"/> at the
    /// first one whose hash, sequence or link does not hold.
    /// </summary>
    public static VaultAuditVerification Verify(string directory)
    {
        var path = Path.Combine(directory, FileName);
        var lines = File.Exists(path) ? File.ReadAllLines(path) : [];
        long read = 0, links = 0, first = 0;
        var anchored = false;
        string? previousHash = null;
        long previousSequence = 0;
        foreach (var line in lines.Where(l => l.Length > 0))
        {
            var (sequence, prev, hash) = Parse(line);
            if (read == 0)
            {
                first = sequence;
                // Records before the first one kept are not in the file: its link can only be
                // checked when it is nº 1, whose predecessor is the genesis.
                if (sequence == 1)
                {
                    Require(prev == Genesis, sequence, "no parte del génesis");
                    anchored = true;
                    links++;
                }
            }
            else
            {
                Require(sequence == previousSequence + 1, sequence, "no sigue al registro nº " + previousSequence);
                Require(prev == previousHash, sequence, "no encadena con el registro nº " + previousSequence);
                links++;
            }
            read++;
            previousSequence = sequence;
            previousHash = hash;
        }
        return new VaultAuditVerification(read, links, first, anchored);
    }

    private static (long Sequence, string Previous, string Hash) Parse(string line)
    {
        var cut = line.LastIndexOf('\t');
        var fields = line.Split('\t');
        if (fields.Length != 6 || !long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence))
        {
            throw new CryptographicException("La auditoría del vault tiene un registro sin forma: '" + line + "'.");
        }
        Require(HashOf(line[..cut]) == fields[5], sequence, "fue alterado: su hash no coincide con su contenido");
        return (sequence, fields[4], fields[5]);
    }

    private static VaultAuditHead HeadOf(FileStream stream)
    {
        // Only the tail is read: the head is the last complete line.
        var start = Math.Max(0, stream.Length - TailBytes);
        var buffer = new byte[stream.Length - start];
        stream.Seek(start, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        var last = Encoding.UTF8.GetString(buffer).Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (last is null)
        {
            return new VaultAuditHead(0, Genesis);
        }
        var (sequence, _, hash) = Parse(last);
        return new VaultAuditHead(sequence, hash);
    }

    private static FileStream OpenExclusive(string path)
    {
        var options = new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, options);
            }
            catch (IOException) when (attempt < 50)
            {
                // Another process is appending; its record takes a few milliseconds.
                Thread.Sleep(20);
            }
        }
    }

    private static string HashOf(string body) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));

    private static string Clean(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static void Require(bool holds, long sequence, string fault)
    {
        if (!holds)
        {
            throw new CryptographicException("La auditoría del vault está rota: el registro nº " + sequence + " " + fault + ".");
        }
    }
}
