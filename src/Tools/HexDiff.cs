using System.Buffers;

namespace SolveLin.Core.Tools;

/// <summary>
/// Diff binaire simple, limitée aux tailles identiques (cas typique d'une ECU :
/// même capacité de flash, seules les zones de cartographie changent).
/// Les différences séparées de 16 octets au plus sont regroupées en une même région.
/// </summary>
public record DiffResult(
    int SizeA, int SizeB,
    int ChangedBytes,
    IReadOnlyList<DiffRegion> Regions,
    int RegionCount)
{
    public const int MaxRegions = 5000;

    public bool SameSize => SizeA == SizeB;
    public bool Identical => SameSize && ChangedBytes == 0;
    public double Ratio => SizeA == 0 ? 0 : (double)ChangedBytes / SizeA;
}

public record DiffRegion(
    int Offset,
    int Length,
    int ChangedBytes,
    byte[] Before,
    byte[] After)
{
    public const int PreviewLength = 64;
}

public static class HexDiff
{
    /// <summary>Charge + compare deux fichiers en toute sécurité (null si inaccessible).</summary>
    public static Task<DiffResult?> CompareAsync(string a, string b)
        => Task.Run(() => Compare(a, b));

    public static DiffResult? Compare(string pathA, string pathB)
    {
        byte[] a, b;
        try
        {
            a = File.ReadAllBytes(pathA);
            b = File.ReadAllBytes(pathB);
        }
        catch
        {
            // Any read failure on either file yields null rather than an exception.
            return null;
        }
        return Compare(a, b);
    }

    public static DiffResult Compare(byte[] x, byte[] y)
    {
        // Different sizes return zero changed bytes and no regions, so callers must check SameSize
        // before reading Identical or Ratio.
        if (x.Length != y.Length)
        {
            // Tailles différentes : pas de comparaison fine, on signale juste la différence.
            return new DiffResult(x.Length, y.Length, 0,
                Array.Empty<DiffRegion>(), 0);
        }

        int changed = 0;
        int regionCount = 0;
        int start = -1, last = -1;
        int inRegion = 0;
        var regions = new List<DiffRegion>();

        void Close()
        {
            if (start < 0) return;
            regionCount++;
            // Past MaxRegions, regions are still counted in RegionCount but no longer stored, so
            // Regions.Count can be lower than RegionCount.
            if (regions.Count < DiffResult.MaxRegions)
            {
                // Before and After are capped at 64 bytes from the region start, while Length
                // still spans the whole region up to the last change.
                int end = Math.Min(last + 1, start + DiffRegion.PreviewLength);
                regions.Add(new DiffRegion(start,
                    last - start + 1, inRegion,
                    x[start..end],
                    y[start..end]));
            }
        }

        for (int i = 0; i < x.Length; i++)
        {
            if (x[i] != y[i])
            {
                changed++;
                // A changed byte joins the open region when at most 16 bytes separate it from the
                // previous change; e.g. changes at 10 and 26 merge, at 10 and 27 split.
                if (start < 0 || i - last > 16)
                {
                    Close();
                    start = i;
                    last = i;
                    inRegion = 1;
                }
                else
                {
                    last = i;
                    inRegion++;
                }
            }
        }
        // Flushes the region still open after the last byte; with no change at all, start stays -1
        // and nothing is added.
        Close();

        return new DiffResult(x.Length, y.Length, changed, regions, regionCount);
    }
}
