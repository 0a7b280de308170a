namespace NorbeRex.Helpers;

/// <summary>
/// Represents the result of a send operation (refund or receipt)
/// </summary>
public class SendOperationResult
{
    /// <summary>
    /// Gets or sets whether the operation was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets whether the error is an authentication error
    /// </summary>
    public bool IsAuthError { get; set; }

    /// <summary>
    /// Gets or sets the error message if the operation failed
    /// </summary>
    public string ErrorMessage { get; set; }
}
