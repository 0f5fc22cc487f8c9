using System.Globalization;
using Lanmedor.Core.Domain;

namespace Lanmedor.FileContract;

/// <summary>
/// An ERP corpus to watch: a tax year plus one branch's module and DIČ. Not a company
/// id — one RP may write into several branches' folders.
/// </summary>
public sealed record ErpBranch(int Year, ModuleId Module, string Dic)
{
    /// <summary>
    /// D4 pads to four digits, so year 987 becomes folder 0987.
    /// </summary>
    public string YearFolder => Year.ToString("D4", CultureInfo.InvariantCulture);
}
