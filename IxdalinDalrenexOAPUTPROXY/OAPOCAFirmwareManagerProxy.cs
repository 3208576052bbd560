using System;
using Ixdalin.Dalrenex.Events;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies.Managers;
using Oca.Occ.Proxies.Managers.Events;

namespace Ixdalin.Dalrenex
{
    /// <summary>
    /// An OAP-enabled firmware manager proxy
    /// </summary>
    public class OAPOCAFirmwareManagerProxy : OcaFirmwareManagerProxy
    {
        /// <summary>
        /// Constructor for FirmwareManagerProxy.
        /// </summary>
        /// <param name="sessionID">OCA Session ID for connecting to device</param>
        public OAPOCAFirmwareManagerProxy(OcaSessionID sessionID)
            : base(sessionID)
        {
        }

        /// <summary>
        /// Stop OAP and enter Bootloader Mode
        /// </summary>
        /// <returns>Oap Device Mode</returns>
        public OAPDeviceMode StartOAPImageUpdate()
        {
            // Every call narrows SessionID to ushort, because the native layer takes the session
            // in that form.
            return NativeOapFirmware.StartOAPImageUpdate((ushort) SessionID);
        }

        /// <summary>
        /// Start image update process
        /// </summary>
        /// <param name="componentType">Component to begin updates</param>
        /// <param name="length">Length of encoded image</param>
        /// <returns>OCA Status</returns>
        public OcaStatus BeginOAPImageUpdate(OcaComponent componentType, OcaInt32 length)
        {
            // A zero length is rejected with an ArgumentNullException before any command is sent.
            if ((int) length == 0)
            {
                throw new ArgumentNullException("Length");
            }

            // A negative length wraps when cast to uint, so -1 becomes 4294967295.
            return NativeOapFirmware.BeginOAPImageUpdate((ushort) SessionID, componentType,
                                                     (uint) (int) length);
        }

        /// <summary>
        /// Add OAP image data
        /// </summary>
        /// <param name="id">Sequence record ID</param>
        /// <param name="imageData">Image data</param>
        /// <returns>OCA Status</returns>
        public OcaStatus AddOAPImageData(OcaUint32 id, OcaBlob imageData)
        {
            if (imageData == null)
            {
                throw new ArgumentNullException("imageData");
            }

            OcaStatus ret = NativeOapFirmware.AddOAPImageData((ushort) SessionID, (uint) id,
                                              imageData);

            // Keeps the blob reachable until the native send has returned.
            GC.KeepAlive(imageData);

            return ret;
        }

        /// <summary>
        /// Verify firmware blob checksum
        /// </summary>
        /// <param name="crc">Checksum Blob</param>
        /// <returns>OCA Status</returns>
        public OcaStatus VerifyOAPImage(OcaBlob crc)
        {
            if (crc == null)
            {
                throw new ArgumentNullException("crc");
            }

            OcaStatus ret = NativeOapFirmware.VerifyOAPImage((ushort) SessionID, crc);

            // As in AddOAPImageData, the checksum blob stays reachable until the send has
            // returned.
            GC.KeepAlive(crc);

            return ret;
        }

        /// <summary>
        /// Finalize firmware update
        /// </summary>
        /// <returns>OCA Status</returns>
        public OcaStatus EndOAPImageData()
        {
            return NativeOapFirmware.EndOAPImageData((ushort) SessionID);
        }

        /// <summary>
        /// Get current state
        /// </summary>
        /// <returns>State</returns>
        public OAPOCAFirmwareManagerState GetState()
        {
            return NativeOapFirmware.GetState((ushort) SessionID);
        }
    }
}
