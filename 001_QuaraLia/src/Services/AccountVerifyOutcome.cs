namespace QuaraLia.Services;

/// <summary>The outcome of an account verification (AccountVerifyResult).</summary>
public enum AccountVerifyOutcome
{

}
