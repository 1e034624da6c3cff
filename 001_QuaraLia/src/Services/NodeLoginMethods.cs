namespace QuaraLia.Services;

/// <summary>
/// Client-side time budgets for the mesh sign-in calls the machines window sends to a node
/// (<c>node.login.start</c>, <c>node.login.submitCode</c>).
/// </summary>
public static class NodeLoginMethods
{
    /// <summary>Starting a login launches the node's CLI login and waits for its URL.</summary>
    public static readonly TimeSpan StartClientBudget = TimeSpan.FromSeconds(60);

    /// <summary>Submitting the code waits for the node's CLI to accept it.</summary>
    public static readonly TimeSpan SubmitCodeClientBudget = TimeSpan.FromSeconds(60);
}
