namespace Obrotro.LTSRAssistant.Common
{
    /// <summary>
    /// The kinds of machine a user names in -Machines, and XenServer hosts.
    /// </summary>
    public enum MachineType
    {
        ObrotroDeliveryController,
        ObrotroVDA,
        ObrotroStoreFront,
        ObrotroLicenseServer,
        ObrotroDirector,
        ObrotroProvisioningServices,
        ObrotroXenServer
    }
}
