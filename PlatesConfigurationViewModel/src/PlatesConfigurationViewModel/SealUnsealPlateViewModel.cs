/*
 * Backs a confirm dialog that seals or unseals a plate on the connected device. Callers set
 * IsPlateSealed and IsProtocolRunning and then call SetText, which picks the question and shows
 * the protocol-running notice only when the plate is sealed and a protocol is running. Confirming
 * writes one command code to the device's command holding register: eject when the plate is
 * sealed, seal otherwise. The device service is fetched once in the constructor. Confirming does
 * nothing when that service is null or not open.
 */
using CommonLibrary;
using DeviceManagerInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace PlatesConfigurationViewModel
{
    public class SealUnsealPlateViewModel : INotifyPropertyChanged
    {
        private Visibility m_IsProtocolRunningTextVisibility;

        private bool m_IsPlateSealed;

        private string m_SealUnsealPlateText;

        private bool m_IsProtocolRunning;

        IDeviceService m_deviceService;

        DelegateCommand m_yesCommand;

        public Visibility IsProtocolRunningTextVisibility
        {
            get
            {
                return m_IsProtocolRunningTextVisibility;
            }
            set
            {
                this.m_IsProtocolRunningTextVisibility = value;
                this.Notify("IsProtocolRunningTextVisibility");
            }
        }

        public bool IsPlateSealed
        {
            get
            {
                return m_IsPlateSealed;
            }
            set
            {
                this.m_IsPlateSealed = value;
                this.Notify("IsPlateSealed");
            }
        }

        public string SealUnsealPlateText
        {
            get
            {
                return m_SealUnsealPlateText;
            }
            set
            {
                this.m_SealUnsealPlateText = value;
                this.Notify("SealUnsealPlateText");
            }
        }

        public bool IsProtocolRunning
        {
            get
            {
                return m_IsProtocolRunning;
            }
            set
            {
                this.m_IsProtocolRunning = value;
                this.Notify("IsProtocolRunning");
            }
        }

        public ICommand YesCommand
        {
            get
            {
                if (this.m_yesCommand == null)
                {
                    this.m_yesCommand = new DelegateCommand(new Action<object>(this.ExecuteYesCommand), new Predicate<object>(this.CanExecuteYesCommand));

                }
                return this.m_yesCommand;

            }
        }


        public SealUnsealPlateViewModel()
        {
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();
        }

        /// <summary>
        /// The property setters do not refresh the text, so call this after changing IsPlateSealed
        /// or IsProtocolRunning.
        /// </summary>
        public void SetText()
        {
            SealUnsealPlateText = IsPlateSealed ? "Are you sure you want to unseal?" : "Are you sure you want to seal?";
            IsProtocolRunningTextVisibility = IsPlateSealed && IsProtocolRunning ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ExecuteYesCommand(object sender)
        {
            if (null == m_deviceService)
            {
                return;
            }
            if (false == m_deviceService.IsOpen())
            {
                return;
            }
            List<short> data = new List<short>();
            // A sealed plate gets CMD_EJECT, so the same button unseals or seals depending on the
            // current state.
            short value = IsPlateSealed ? (short)Commands.CMD_EJECT : (short)Commands.CMD_SEAL;
            data.Add(value);
            // Writes exactly one register, starting at MBR_Command_Code, containing the chosen
            // command.
            m_deviceService.WriteHoldingRegisters((ushort)HoldingRegisters.MBR_Command_Code, (List<short>)data, (ushort)1);
        }

        public bool CanExecuteYesCommand(object sender)
        {
            return true;
        }

        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
