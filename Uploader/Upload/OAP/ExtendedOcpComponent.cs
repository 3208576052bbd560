/*
 * Extra component numbers that the OAP uploader classes cast to OcpComponent.
 */
namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.OAP
{
    internal enum ExtendedOcpComponent
    {
        OAPDECTModule = 30,
        OAPA8Module = 31,
        OAPReboot = 67
    }
}
