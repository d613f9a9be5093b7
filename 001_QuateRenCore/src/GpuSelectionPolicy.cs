/*
 * Picks one GPU from a list of candidates by a fixed ranked comparison, and keeps a chosen GPU
 * across repeated calls. GpuSelectionPolicy scans the list and keeps the index that compares
 * highest, preferring a discrete-looking product name, then fan telemetry, positive VRAM, larger
 * VRAM, power, temperature and load telemetry, and finally the stable key that sorts first.
 * GpuSelectionTracker remembers the chosen identifier with its normalized name, discrete flag and
 * VRAM, and returns that candidate while it can be found. It switches away when the remembered GPU
 * was not discrete and a discrete one becomes the policy pick. Identifiers starting "/gpu-amd/"
 * are matched by name and VRAM rather than by exact identifier.
 */
using System.Text;

namespace QuateRen.Core;

public static class GpuSelectionPolicy
{
    /// <summary>
    /// Returns -1 for an empty list. The selection moves only when a later candidate compares
    /// strictly greater, so on a complete tie the earlier index is kept.
    /// </summary>
    public static int SelectIndex(IReadOnlyList<GpuSelectionCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return -1;
        }

        var selectedIndex = 0;
        for (var index = 1; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            var selected = candidates[selectedIndex];
            if (Compare(in candidate, in selected) > 0)
            {
                selectedIndex = index;
            }
        }

        return selectedIndex;
    }

    /// <summary>
    /// Positive means left ranks higher. Each step compares bools or doubles with CompareTo, where
    /// true sorts above false, and the first difference decides.
    /// </summary>
    private static int Compare(in GpuSelectionCandidate left, in GpuSelectionCandidate right)
    {
        var compare = HasDiscreteProductName(left.Name).CompareTo(HasDiscreteProductName(right.Name));
        if (compare != 0)
        {
            return compare;
        }

        compare = left.HasFanTelemetry.CompareTo(right.HasFanTelemetry);
        if (compare != 0)
        {
            return compare;
        }

        // Checking positivity first lets any real size beat null, zero or negative values. For
        // example, 8192 against null favours the left side before the raw sizes are compared.
        compare = Positive(left.VramTotalMb).CompareTo(Positive(right.VramTotalMb));
        if (compare != 0)
        {
            return compare;
        }

        compare = (left.VramTotalMb ?? 0d).CompareTo(right.VramTotalMb ?? 0d);
        if (compare != 0)
        {
            return compare;
        }

        compare = left.HasPowerTelemetry.CompareTo(right.HasPowerTelemetry);
        if (compare != 0)
        {
            return compare;
        }

        compare = left.HasTemperatureTelemetry.CompareTo(right.HasTemperatureTelemetry);
        if (compare != 0)
        {
            return compare;
        }

        compare = left.HasLoadTelemetry.CompareTo(right.HasLoadTelemetry);
        // The negation makes the key that sorts first under case-insensitive ordinal order win.
        // For example, "/gpu-a" beats "/gpu-b".
        return compare != 0 ? compare : -StringComparer.OrdinalIgnoreCase.Compare(StableKey(in left), StableKey(in right));
    }

    private static bool Positive(double? value) => value.HasValue && value.Value > 0d;

    /// <summary>
    /// Works on the normalized uppercase form, so a blank name is never discrete. Contains runs on
    /// the space-joined string, so "AMD Radeon(TM) RX 7900" becomes "AMD RADEON RX 7900" and
    /// matches "RADEON RX".
    /// </summary>
    internal static bool HasDiscreteProductName(string name)
    {
        var normalized = NormalizeProductName(name);
        if (normalized.Length == 0)
        {
            return false;
        }

        return normalized.Contains("RADEON RX", StringComparison.Ordinal)
            || normalized.Contains("RADEON PRO", StringComparison.Ordinal)
            || normalized.Contains("GEFORCE", StringComparison.Ordinal)
            || normalized.Contains("QUADRO", StringComparison.Ordinal)
            || normalized.Contains("TESLA", StringComparison.Ordinal)
            || HasDiscreteIntelArcModel(normalized);
    }

    /// <summary>
    /// Splits on every character that is not a letter or digit and uppercases invariantly. Tokens
    /// that are exactly "R" or "TM" are dropped, and the rest are joined by single spaces. For
    /// example, "NVIDIA GeForce(R) RTX-4090" becomes "NVIDIA GEFORCE RTX 4090".
    /// </summary>
    internal static string NormalizeProductName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var normalized = new StringBuilder(name.Length);
        var token = new StringBuilder();

        // Shares token and normalized with the enclosing method. It is called on every separator
        // and once more after the loop so that a trailing token is not lost.
        void FlushToken()
        {
            if (token.Length == 0)
            {
                return;
            }

            var value = token.ToString();
            token.Clear();
            if (value is "R" or "TM")
            {
                return;
            }

            if (normalized.Length > 0)
            {
                normalized.Append(' ');
            }

            normalized.Append(value);
        }

        foreach (var character in name)
        {
            if (char.IsLetterOrDigit(character))
            {
                token.Append(char.ToUpperInvariant(character));
            }
            else
            {
                FlushToken();
            }
        }

        FlushToken();
        return normalized.ToString();
    }

    /// <summary>
    /// Needs a third token after INTEL ARC, which is why the bound is index + 2. The first such
    /// pair decides the result.
    /// </summary>
    private static bool HasDiscreteIntelArcModel(string normalized)
    {
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index + 2 < tokens.Length; index++)
        {
            if (tokens[index] != "INTEL" || tokens[index + 1] != "ARC")
            {
                continue;
            }

            return tokens[index + 2] == "PRO" || IsArcSeriesModel(tokens[index + 2]);
        }

        return false;
    }

    /// <summary>
    /// Accepts A or B followed by at least three digits and optionally one final M. "A770", "B580"
    /// and "A370M" pass, while "A77" (too short) and "A7X0" (only one digit) fail.
    /// </summary>
    private static bool IsArcSeriesModel(string token)
    {
        if (token.Length < 4 || token[0] is not ('A' or 'B'))
        {
            return false;
        }

        var index = 1;
        while (index < token.Length && char.IsDigit(token[index]))
        {
            index++;
        }

        if (index < 4)
        {
            return false;
        }

        return index == token.Length || index == token.Length - 1 && token[index] == 'M';
    }

    /// <summary>
    /// Falls back to the normalized name when the identifier is blank, so candidates without
    /// identifiers still get a tie-break.
    /// </summary>
    private static string StableKey(in GpuSelectionCandidate candidate) =>
        string.IsNullOrWhiteSpace(candidate.HardwareIdentifier)
            ? NormalizeProductName(candidate.Name)
            : candidate.HardwareIdentifier;
}

public sealed class GpuSelectionTracker
{
    /// <summary>
    /// Set together by Remember and cleared together by Reset. They describe the remembered GPU so
    /// it can be recognised even if its identifier changes.
    /// </summary>
    private bool _selectedIsDiscrete;
    private string _selectedProductIdentity = string.Empty;
    private double? _selectedVramTotalMb;

    public string? SelectedHardwareIdentifier { get; private set; }

    /// <summary>
    /// Without a remembered identifier, or when the remembered GPU is not found on the non-AMD
    /// path, control reaches the policy pick at the end.
    /// </summary>
    public int SelectIndex(IReadOnlyList<GpuSelectionCandidate> candidates)
    {
        if (SelectedHardwareIdentifier is { Length: > 0 } sticky)
        {
            var policySelectedIndex = GpuSelectionPolicy.SelectIndex(candidates);
            // Upgrades the memory from a non-discrete GPU to a discrete policy pick, but only if
            // that pick has an identifier to remember.
            if (!_selectedIsDiscrete
                && policySelectedIndex >= 0
                && GpuSelectionPolicy.HasDiscreteProductName(candidates[policySelectedIndex].Name)
                && candidates[policySelectedIndex].HardwareIdentifier is { Length: > 0 } discreteIdentifier)
            {
                Remember(candidates[policySelectedIndex], discreteIdentifier);
                return policySelectedIndex;
            }

            // AMD identifiers are matched by remembered name and VRAM. A unique match is refreshed
            // and returned.
            if (sticky.StartsWith("/gpu-amd/", StringComparison.OrdinalIgnoreCase))
            {
                var rememberedIndex = FindUniqueRememberedIdentity(candidates, out var ambiguous);
                if (rememberedIndex >= 0)
                {
                    RefreshRememberedIdentity(candidates[rememberedIndex]);
                    return rememberedIndex;
                }

                var exactIdentityStillPresent = false;
                for (var index = 0; index < candidates.Count; index++)
                {
                    if (string.Equals(candidates[index].HardwareIdentifier, sticky, StringComparison.Ordinal))
                    {
                        exactIdentityStillPresent = true;
                        break;
                    }
                }

                // When the exact identifier is present or several candidates matched equally, the
                // memory is replaced by the policy pick, or reset if that pick lacks an
                // identifier. Otherwise the memory is kept for a later call.
                if (exactIdentityStillPresent || ambiguous)
                {
                    if (policySelectedIndex >= 0
                        && candidates[policySelectedIndex].HardwareIdentifier is { Length: > 0 } replacement)
                    {
                        Remember(candidates[policySelectedIndex], replacement);
                    }
                    else
                    {
                        Reset();
                    }
                }

                return policySelectedIndex;
            }

            for (var index = 0; index < candidates.Count; index++)
            {
                if (string.Equals(candidates[index].HardwareIdentifier, sticky, StringComparison.Ordinal))
                {
                    // The discrete flag can only be turned on here, never off.
                    _selectedIsDiscrete |= GpuSelectionPolicy.HasDiscreteProductName(candidates[index].Name);
                    return index;
                }
            }
        }

        var selectedIndex = GpuSelectionPolicy.SelectIndex(candidates);
        // Remembers the pick only when nothing is remembered yet or when it upgrades to a discrete
        // GPU. A missing remembered GPU is therefore not overwritten by an ordinary replacement
        // and can be chosen again when it returns.
        if (selectedIndex >= 0
            && candidates[selectedIndex].HardwareIdentifier is { Length: > 0 } identifier
            && (SelectedHardwareIdentifier is null
                || (!_selectedIsDiscrete
                    && GpuSelectionPolicy.HasDiscreteProductName(candidates[selectedIndex].Name))))
        {
            Remember(candidates[selectedIndex], identifier);
        }

        return selectedIndex;
    }

    /// <summary>
    /// A stronger score clears ambiguity, and a later equal non-zero score sets it. Scores [1,2,2]
    /// give ambiguous and -1, while [2,1,1] give index 0.
    /// </summary>
    private int FindUniqueRememberedIdentity(IReadOnlyList<GpuSelectionCandidate> candidates, out bool ambiguous)
    {
        var matchedIndex = -1;
        var strongestQuality = 0;
        ambiguous = false;
        for (var index = 0; index < candidates.Count; index++)
        {
            var quality = IdentityMatchQuality(candidates[index]);
            if (quality > strongestQuality)
            {
                matchedIndex = index;
                strongestQuality = quality;
                ambiguous = false;
            }
            else if (quality > 0 && quality == strongestQuality)
            {
                ambiguous = true;
            }
        }

        return strongestQuality > 0 && !ambiguous ? matchedIndex : -1;
    }

    /// <summary>
    /// Scores 0 when no name is remembered or the names differ. It scores 2 when both VRAM values
    /// are positive and within 1 MB, 0 when both are positive but further apart (8192 against
    /// 16384), and 1 when either VRAM value is unknown.
    /// </summary>
    private int IdentityMatchQuality(in GpuSelectionCandidate candidate)
    {
        if (_selectedProductIdentity.Length == 0
            || !string.Equals(
                GpuSelectionPolicy.NormalizeProductName(candidate.Name),
                _selectedProductIdentity,
                StringComparison.Ordinal))
        {
            return 0;
        }

        return _selectedVramTotalMb is > 0d && candidate.VramTotalMb is > 0d
            ? Math.Abs(_selectedVramTotalMb.Value - candidate.VramTotalMb.Value) <= 1d ? 2 : 0
            : 1;
    }

    private void Remember(in GpuSelectionCandidate candidate, string identifier)
    {
        SelectedHardwareIdentifier = identifier;
        _selectedIsDiscrete = GpuSelectionPolicy.HasDiscreteProductName(candidate.Name);
        _selectedProductIdentity = GpuSelectionPolicy.NormalizeProductName(candidate.Name);
        // Non-positive VRAM is stored as null, which IdentityMatchQuality treats as unknown.
        _selectedVramTotalMb = candidate.VramTotalMb is > 0d ? candidate.VramTotalMb : null;
    }

    /// <summary>
    /// Keeps the remembered name. The identifier is replaced only by a non-empty one, and VRAM is
    /// filled only if it was unknown.
    /// </summary>
    private void RefreshRememberedIdentity(in GpuSelectionCandidate candidate)
    {
        if (candidate.HardwareIdentifier is { Length: > 0 } identifier)
        {
            SelectedHardwareIdentifier = identifier;
        }

        _selectedIsDiscrete |= GpuSelectionPolicy.HasDiscreteProductName(candidate.Name);
        _selectedVramTotalMb ??= candidate.VramTotalMb is > 0d ? candidate.VramTotalMb : null;
    }

    public void Reset()
    {
        SelectedHardwareIdentifier = null;
        _selectedIsDiscrete = false;
        _selectedProductIdentity = string.Empty;
        _selectedVramTotalMb = null;
    }
}
