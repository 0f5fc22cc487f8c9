namespace Lanmedor.Tray.Core;

/// The fixed codes the wizard ships, in one place rather than scattered across the ViewModel and two
/// tests.
public static class WizardCodes
{
    public const string DicMismatch = "wizard_identity_dic_mismatch";
    public const string RoutingIdNotRecognized = "wizard_identity_routing_id_unrecognized";
    public const string ConfirmWithoutProposal = "wizard_confirm_without_proposal";
    public const string IdentityMissing = "wizard_identity_missing";
    public const string IdentityDicMissing = "wizard_identity_dic_missing";
    public const string DicAlreadyAdded = "wizard_dic_already_added";
}
