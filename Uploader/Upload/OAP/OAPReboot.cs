/*
 * Makes an OAPUploader that reports OCP component code 67 from ExtendedOcpComponent while not
 * disposed; upload work and cleanup come from the base class.
 */
using System;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.Dalrenex.FirmwareUploadTool.Contracts;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.Domain;
using OCAP.Toolkit.Common.Events;
using OCAP.Toolkit.Common.Helpers;
using OCAP.Toolkit.Common.Utils;
using OcaHostInterfaceLibrary;
using DalrenexHostInterfaceLibrary;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.OAP
{
    public class OAPReboot : OAPUploader
    {
        private const string OBJECT_NAME = "OAPRebootUploader";

        public override OcpComponent ComponentType
        {
            get
            {
                // After disposal the getter throws ObjectDisposedException naming OBJECT_NAME.
                if (Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                return (OcpComponent)ExtendedOcpComponent.OAPReboot;
            }
            // Assignments are dropped, so the reported code cannot change.
            set
            {
                // do nothing
            }
        }

        /// <summary>
        /// Adds no cleanup; disposal is entirely the base class's.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
