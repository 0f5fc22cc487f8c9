using System.Buffers;
using System.Globalization;
using Lanmedor.Core.Domain;

namespace Lanmedor.FileContract;

/// <summary>
///     Mints and recognises the claim id a branch claims a pair under. The id carries the
///     branch's year, module and DIC ahead of a 16-character lowercase hex suffix, so reading one
///     back yields the branch without a table of claims.
/// </summary>
public static class ClaimId
{
    private static readonly SearchValues<char> LowerHex = SearchValues.Create("0123456789abcdef");

    public static string New(ErpBranch branch)
    {
        ArgumentNullException.ThrowIfNull(branch);
        // Format "N" gives 32 lowercase hex digits. Only the first 16 are kept, which matches the
        // suffix that TryParse accepts.
        var id = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..16];
        // The year folder and the DIC must not contain '_'. If they do, the id splits into more
        // than four parts and does not parse back.
        return string.Join('_', [branch.YearFolder, branch.Module.ToWire(), branch.Dic, id]);
    }

    public static bool TryParse(string? claimId, out ErpBranch? branch)
    {
        branch = null;
        var parts = claimId?.Split('_') ?? [];
        if (parts.Length != 4
            || parts[0].Length != 4
            || parts[0].AsSpan().ContainsAnyExceptInRange('0', '9')
            || !FileContractOptions.IsDic(parts[2])
            || parts[3].Length != 16
            || parts[3].AsSpan().ContainsAnyExcept(LowerHex))
        {
            return false;
        }

        // Only the uppercase wire names match, so "pu" is rejected.
        var module = parts[1] switch
        {
            "PU" => (ModuleId?)ModuleId.Pu,
            "JU" => ModuleId.Ju,
            "SKLD" => ModuleId.Skld,
            "SERV" => ModuleId.Serv,
            _ => null,
        };
        if (module is null)
        {
            return false;
        }

        branch = new ErpBranch(int.Parse(parts[0], CultureInfo.InvariantCulture), module.Value, parts[2]);
        return true;
    }
}
