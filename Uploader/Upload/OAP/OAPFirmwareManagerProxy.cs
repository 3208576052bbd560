namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.OAP
{
    using System;
    using Ixdalin.CAP.OCP.Data;
    using Ixdalin.CAP.OCP.Proxies;
    using Ixdalin.Dalrenex.Helpers;

    /// <summary>
    /// OCP-side counterpart of NativeOapFirmware. It addresses the device by class ID and method
    /// index, and its indices 1 to 5 match the OCA ones.
    /// </summary>
    internal sealed class OAPFirmwareManagerProxy : OcpFirmwareManagerProxy
    {
        #region Private constants

        private const byte OAPFIRMWAREMANAGER_BEGINOAPCOMPONENTUPDATE_METHODID = 1;
        private const byte OAPFIRMWAREMANAGER_ADDOAPIMAGEDATA_METHODID = 2;
        private const byte OAPFIRMWAREMANAGER_VERIFYOAPIMAGE_METHODID = 3;
        private const byte OAPFIRMWAREMANAGER_ENDOAPIMAGEUPDATE_METHODID = 4;
        private const byte GET_STATE = 5;  // OAP Image process state method

        /// <summary>
        /// OAP Firmware Manager class ID.
        /// </summary>
        private static readonly OcpClassID OAPFIRMWAREMANAGER_CLASSID = ClassID.GetSubClassID(2);

         #endregion Private constants

         #region Nested type definition

        /// <summary>
        /// OAP Firmware Manager state.
        /// </summary>
        public enum OcpOAPFirmwareManagerState
        {
            /// <summary>
            /// Updating.
            /// </summary>
            STATUS_UPDATING = 0x40,

            /// <summary>
            /// Error.
            /// </summary>
            STATUS_ERROR,

            /// <summary>
            /// Reset.
            /// </summary>
            STATUS_RESET,

            /// <summary>
            /// Ready.
            /// </summary>
            STATUS_READY,

            /// <summary>
            /// Received.
            /// </summary>
            STATUS_RECEIVED,

            /// <summary>
            /// Operational.
            /// </summary>
            STATUS_OPERATIONAL
        }

        #endregion Nested type definition

        #region Ctor & Dtor

        /// <summary>
        /// Initialise an instance of OAPFirmwareManagerProxy.
        /// </summary>
        /// <param name="sessionID"></param>
        public OAPFirmwareManagerProxy(SessionID sessionID)
            : base(sessionID, false, false)
        {
        }

        #endregion Constructor & Destructor

        #region Public methods

        /// <summary>
        /// Begin OAP Component update.
        /// </summary>
        /// <param name="component">OAP.</param>
        /// <param name="imageData">OAP image data.</param>
        /// <returns>Ocp status.</returns>
        public OcpStatus BeginOAPComponentUpdate(OcpComponent component, byte[] imageData)
        {
            //Construct a new array with the size of 7.
            byte[] sendData = new byte[7];
            byte[] response = null;

            //Get a Writer for assembling the data-block.
            NetworkBinaryWriter writer = new NetworkBinaryWriter(sendData);

            //Write the required Method arguments.
            writer.Write((byte)METHOD_BEGINUPDATE_SUCCESSCODE);
            // Only the image length goes out here, and the data follows later in chunks. imageData
            // must not be null.
            writer.Write((ushort)component);
            writer.Write((uint)imageData.Length);

            OcpMethodID methodID = new OcpMethodID(OAPFIRMWAREMANAGER_CLASSID, OAPFIRMWAREMANAGER_BEGINOAPCOMPONENTUPDATE_METHODID);
            OcpStatus status = this.SendCommandWithResponse(methodID, sendData, out response);
            return status;
        }

        /// <summary>
        /// Tranfer OAP image for interval time.
        /// </summary>
        /// <param name="id">Start offset for the chunk.</param>
        /// <param name="data">Chunk data to write.</param>
        /// <returns>True if the command succeeded.</returns>
        public bool AddOAPImageData(uint id, byte[] data)
        {
            //Create proper sized buffer.
            Byte[] buffer = new Byte[7 + data.Length];
            byte[] response = null;

            //Assemble the data buffer for transmission.
            NetworkBinaryWriter writer = new NetworkBinaryWriter(buffer);
            // The layout is a byte, the uint id, a ushort length, then the data, giving 7 +
            // data.Length bytes. data must stay within 65535 bytes because of the ushort length.
            writer.Write((byte)3);
            writer.Write(id);
            writer.Write((ushort)data.Length);
            writer.Write(data, 0, data.Length);

            OcpMethodID methodID = new OcpMethodID(OAPFIRMWAREMANAGER_CLASSID, OAPFIRMWAREMANAGER_ADDOAPIMAGEDATA_METHODID);
            OcpStatus status = this.SendCommandWithResponse(methodID, buffer, out response);
            // Only STATUS_OK counts as success, and the status itself is not passed on.
            if (status == OcpStatus.STATUS_OK)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validate OAP image CRC.
        /// </summary>
        /// <param name="crc">CRC32 of the image.</param>
        /// <returns>Ocp status.</returns>
        public OcpStatus VerifyOAPImage(uint crc)
        {
            //Construct a new array with the size of 5.
            byte[] sendData = new byte[5];
            NetworkBinaryWriter writer = new NetworkBinaryWriter(sendData);

            //Write the required Method arguments.
            writer.Write((byte)1);
            // The CRC goes out as a plain uint in a 5-byte block (1 + 4). The OCA proxy instead
            // sends it as a length-prefixed blob.
            writer.Write(crc);

            OcpMethodID methodID = new OcpMethodID(OAPFIRMWAREMANAGER_CLASSID, OAPFIRMWAREMANAGER_VERIFYOAPIMAGE_METHODID);
            byte[] response = null;
            OcpStatus status = this.SendCommandWithResponse(methodID, sendData, out response);
            return status;
        }

        /// <summary>
        /// End OAP image data.
        /// </summary>
        /// <returns>True if the command was sent.</returns>
        public bool EndOAPImageData()
        {
            OcpMethodID methodID = new OcpMethodID(OAPFIRMWAREMANAGER_CLASSID, OAPFIRMWAREMANAGER_ENDOAPIMAGEUPDATE_METHODID);
            byte[] buffer = new Byte[1];
            NetworkBinaryWriter writer = new NetworkBinaryWriter(buffer);
            writer.Write((byte)0);
            // Unlike the other methods, this uses SendCommand rather than SendCommandWithResponse
            // and gets no response bytes.
            return this.SendCommand(methodID, buffer);
        }

        /// <summary>
        /// Get OAP image process state.
        /// </summary>
        /// <returns>OAP firmware manager state.</returns>
        public OcpOAPFirmwareManagerState GetState()
        {
            byte[] sendData = new byte[1];
            byte[] response = null;
            // The state stays STATUS_ERROR whenever the command fails, so a failed call looks the
            // same as a device reporting that state.
            OcpOAPFirmwareManagerState state = OcpOAPFirmwareManagerState.STATUS_ERROR;

            OcpMethodID methodID = new OcpMethodID(OAPFIRMWAREMANAGER_CLASSID, GET_STATE);
            NetworkBinaryWriter writer = new NetworkBinaryWriter(sendData);
            writer.Write((byte)0);
            OcpStatus retStatus = this.SendCommandWithResponse(methodID, sendData, out response);
            if (retStatus == OcpStatus.STATUS_OK)
            {
                // Values run upward from 0x40: STATUS_ERROR is 0x41, STATUS_READY 0x43,
                // STATUS_RECEIVED 0x44 and STATUS_OPERATIONAL 0x45. Any other byte casts to an
                // unnamed value that matches none of them.
                state = (OcpOAPFirmwareManagerState)response[1];
            }

            return state;
        }

        #endregion Public methods
    }
}
