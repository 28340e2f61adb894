namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// An error found while validating a resource in form.
    /// </summary>
    public class ResourceValidationError
    {
    }
}
