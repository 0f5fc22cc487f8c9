using System.Resources;
using System.Collections.Frozen;

namespace Lanmedor.Core.Labels;

/// <summary>
/// One stable <c>reason_code</c> with its human-readable label in each supported
/// culture (PRODUCT §16.13, ASPDU_COMPAT §14/§16). A consumer shows the culture it
/// was asked for; the code is carried beside both labels, and <see cref="IsKnown"/>
/// says whether the labels are the code's own or the generic entry.
/// </summary>
public sealed record ReasonLabel(string Code, string Sk, string En, bool IsKnown);
