namespace QuaraLia.Views;

/// <summary>The user's answer in the deploy-script preview.</summary>
public enum DeployScriptPreviewResult
{
    Cancel,
    RunOnce,
    TrustAndRun
}
