using System;
using Ixdalin.Dalrenex.Helpers;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Ocf;

namespace Ixdalin.Dalrenex
{
    /// <summary>
    /// The native half of the OAP firmware manager proxy: encodes each call and sends it as one command to the
    /// device's OAP firmware manager object over the OCA session.
    /// </summary>
    internal static class NativeOapFirmware
    {
        /// <summary>
        /// Every command goes to this one object number and definition level. Only the method index
        /// differs between calls.
        /// </summary>
        private const uint OAPFIRMWAREMANAGER_ONO = 3;
        private const ushort OAPFIRMWAREMANAGER_DEFLEVEL = 4;

        private const ushort BEGINOAPIMAGEUPDATE_METHODID = 1;
        private const ushort ADDOAPIMAGEDATA_METHODID = 2;
        private const ushort VERIFYOAPIMAGE_METHODID = 3;
        private const ushort ENDOAPIMAGEUPDATE_METHODID = 4;
        private const ushort GETSTATE_METHODID = 5;
        /// <summary>
        /// Method 6 has no counterpart in the OCP proxy, which knows only methods 1 to 5.
        /// </summary>
        private const ushort STARTOAPIMAGEUPDATE_METHODID = 6;

        /// <summary>
        /// Stop OAP and enter bootloader mode.
        /// </summary>
        /// <param name="sessionID">OCA session ID</param>
        /// <returns>The device mode the device answered, or <see cref="OAPDeviceMode.OAP_ERROR_MODE"/></returns>
        public static OAPDeviceMode StartOAPImageUpdate(ushort sessionID)
        {
            byte[] response;
            // A call with no arguments still sends a single zero byte as its parameter block.
            OcaStatus status = SendCommand(sessionID, STARTOAPIMAGEUPDATE_METHODID, new byte[1], out response);

            // The mode comes from the second response byte. That byte is read only when the status
            // is OK.
            return OcaStatus.OK == status ? (OAPDeviceMode) response[1] : OAPDeviceMode.OAP_ERROR_MODE;
        }

        /// <summary>
        /// Start image update process.
        /// </summary>
        /// <param name="sessionID">OCA session ID</param>
        /// <param name="componentType">Component to begin updates</param>
        /// <param name="length">Length of encoded image</param>
        /// <returns>OCA Status</returns>
        public static OcaStatus BeginOAPImageUpdate(ushort sessionID, OcaComponent componentType, uint length)
        {
            // Sized for exactly one byte, a ushort and a uint: 1 + 2 + 4 = 7.
            byte[] parameters = new byte[7];
            NetworkBinaryWriter writer = new NetworkBinaryWriter(parameters);
            writer.Write((byte) 2);
            writer.Write((ushort) componentType);
            writer.Write(length);

            return SendCommand(sessionID, BEGINOAPIMAGEUPDATE_METHODID, parameters, out _);
        }

        /// <summary>
        /// Add OAP image data.
        /// </summary>
        /// <param name="sessionID">OCA session ID</param>
        /// <param name="id">Sequence record ID</param>
        /// <param name="imageData">Image data</param>
        /// <returns>OCA Status</returns>
        public static OcaStatus AddOAPImageData(ushort sessionID, uint id, OcaBlob imageData)
        {
            byte[] data = (byte[]) imageData;
            // A header of 1 + 4 + 2 bytes comes ahead of the data, so a 512-byte chunk gives a
            // 519-byte parameter block.
            byte[] parameters = new byte[7 + data.Length];
            NetworkBinaryWriter writer = new NetworkBinaryWriter(parameters);
            writer.Write((byte) 2);
            writer.Write(id);
            // The length field is a ushort, so data must not exceed 65535 bytes.
            writer.Write((ushort) data.Length);
            writer.Write(data, 0, data.Length);

            return SendCommand(sessionID, ADDOAPIMAGEDATA_METHODID, parameters, out _);
        }

        /// <summary>
        /// Verify firmware blob checksum.
        /// </summary>
        /// <param name="sessionID">OCA session ID</param>
        /// <param name="crc">Checksum Blob</param>
        /// <returns>OCA Status</returns>
        public static OcaStatus VerifyOAPImage(ushort sessionID, OcaBlob crc)
        {
            byte[] data = (byte[]) crc;
            // A one-byte header and a ushort length come before the checksum bytes, so an n-byte
            // blob gives 3 + n bytes.
            byte[] parameters = new byte[3 + data.Length];
            NetworkBinaryWriter writer = new NetworkBinaryWriter(parameters);
            writer.Write((byte) 1);
            writer.Write((ushort) data.Length);
            writer.Write(data, 0, data.Length);

            return SendCommand(sessionID, VERIFYOAPIMAGE_METHODID, parameters, out _);
        }

        /// <summary>
        /// Finalize firmware update.
        /// </summary>
        /// <param name="sessionID">OCA session ID</param>
        /// <returns>OCA Status</returns>
        public static OcaStatus EndOAPImageData(ushort sessionID)
        {
            return SendCommand(sessionID, ENDOAPIMAGEUPDATE_METHODID, new byte[1], out _);
        }

        /// <summary>
        /// Get current state.
        /// </summary>
        /// <param name="sessionID">OCA session ID</param>
        /// <returns>The state the device answered, or <see cref="OAPOCAFirmwareManagerState.Error"/></returns>
        public static OAPOCAFirmwareManagerState GetState(ushort sessionID)
        {
            byte[] response;
            OcaStatus status = SendCommand(sessionID, GETSTATE_METHODID, new byte[1], out response);

            // As in StartOAPImageUpdate, any non-OK status maps to Error and the response is not
            // read.
            return OcaStatus.OK == status ? (OAPOCAFirmwareManagerState) response[1] : OAPOCAFirmwareManagerState.Error;
        }

        private static OcaStatus SendCommand(ushort sessionID, ushort methodIndex, byte[] parameters, out byte[] response)
        {
            return OcaCommandHandlerController.Instance.SendCommand(new OcaSessionID(sessionID),
                                                                    OAPFIRMWAREMANAGER_ONO,
                                                                    OAPFIRMWAREMANAGER_DEFLEVEL,
                                                                    methodIndex,
                                                                    parameters,
                                                                    out response);
        }
    }
}
