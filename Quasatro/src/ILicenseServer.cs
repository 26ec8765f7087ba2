namespace Quasatro
{
    /// <summary>The interface that allows us to connect to a license server.</summary>
    public interface ILicenseServer
    {
        /// <summary>Activates the license key on this computer.</summary>
        LicenseReply Activate(string key, string pcName);
        
        /// <summary>Checks the license.</summary>
        LicenseReply Validate(string key, string instanceId);
        
        /// <summary>Removes the current activation from the license.</summary>
        LicenseReply Deactivate(string key, string instanceId);
    }
}
