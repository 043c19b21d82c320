/*
 * Reads the chosen certificate file as raw bytes and hands them to the device method that matches
 * the certificate type. A missing device, type or path does nothing. A read failure is logged and
 * nothing is sent, with no toast.
 */
using System;
using System.IO;
using System.Windows.Input;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;

namespace CalsaLia.ViewCommand
{
    // Installs a certificate file on the device, by the type chosen in the install-certificate dialog.
    // Parameter: object[] { CYDEZOHighEndDevice device, string certType, string certFileFullPath },
    // certType being one of UtopiaAdminViewModel.InstallCertificateTypeList's items.
    public class SetInstallCertCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            object[] param = (object[])parameter;
            CYDEZOHighEndDevice highendDevice = param[0] as CYDEZOHighEndDevice;
            string certType = param[1] as string;
            string certFilePath = param[2] as string;
            // Empty strings count as missing, the same as null.
            if (highendDevice == null || string.IsNullOrEmpty(certType) || string.IsNullOrEmpty(certFilePath))
            {
                return;
            }

            byte[] certFileContent;
            try
            {
                // Read as bytes, not text, so the certificate's content reaches the device exactly
                // as stored.
                certFileContent = File.ReadAllBytes(certFilePath);
            }
            catch (Exception e)
            {
                LogHelper.Error("SetInstallCertCommand: cannot read {0}", certFilePath);
                LogHelper.Exception(e);
                return;
            }

            // The type strings must match the dialog's list items exactly, case included; for
            // example, "provision_pem" picks TrigPutProvisionPEMFile.
            switch (certType)
            {
                case "wifi_ca_cert":
                    highendDevice.TrigPutWifiCaFile(certFileContent);
                    break;
                case "wifi_client_cert":
                    highendDevice.TrigPutWifiClientFile(certFileContent);
                    break;
                case "provision_pem":
                    highendDevice.TrigPutProvisionPEMFile(certFileContent);
                    break;
                case "provision_server_ca":
                    highendDevice.TrigPutProvisionServerCaFile(certFileContent);
                    break;
                // An unrecognised type is only logged, after the file has already been read, and
                // the device gets nothing.
                default:
                    LogHelper.Warn("SetInstallCertCommand: unknown certificate type {0}", certType);
                    break;
            }
        }
    }
}
