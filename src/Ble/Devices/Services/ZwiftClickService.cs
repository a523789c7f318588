/*
 * Treats the Zwift Click as a two-key keypad on top of the encrypted Zwift base channel. The
 * constructor subscribes to the base events. Changed notifications go to the key map's
 * UpdateKeyStatus, repeats go to CheckLongPress, and the handshake handler does nothing. The
 * nested ZwiftClickKeyPad reads messages whose first byte is 55 into the plus and minus buttons,
 * keys 13 and 12.
 */
using BLEReceiver.Ble.Devices.Services.Protobuf.Zwift;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Ble.Devices.Services
{
    /// <summary>   Zwift Click BLE Service. </summary>
    /// <remarks>   2020-06-11. </remarks>
    /// <seealso cref="Ble.Devices.Services.ZwiftBaseService"/>
    internal class ZwiftClickService : ZwiftBaseService, IKeyPadService
    {
        #region Implementation of Service
        public override Guid ServiceUuid => ServiceFactory.ZwiftService_UUID;

        #endregion

        #region Impementation of IKeyPadService
        public GamePadKeyMap KeyMap => ZwiftKeyMap;
        public bool IsKeyMapValid => true;
        #endregion

        #region Implementation of ZwiftBaseService
        /// <summary>
        /// True makes the base class run the key exchange, so notifications reach this service only
        /// after the remote key is set.
        /// </summary>
        protected override bool EncryptedProtocol => true;

        #region KeyPad Handling
        ZwiftClickKeyPad ZwiftKeyMap = new ZwiftClickKeyPad();
        internal class ZwiftClickKeyPad : GamePadKeyMap
        {
            public ZwiftClickKeyPad()
            {
                // Zwift Click has 12(-) and 13(+) keys
                AddKey(13, "ZC_Right_Shift", false);
                AddKey(12, "ZC_Left_Shift", false);
            }
            protected override void SetKeyStatus(byte[] rawKeyMap)
            {

                // Only a first byte of 55 leads to parsing; 25 and every other value are ignored.
                if (rawKeyMap[0] == 25)
                {
                    return;
                }
                else if (rawKeyMap[0] != 55)
                {
                    return;
                }

                // A message shorter than five bytes is dropped before parsing.
                if (rawKeyMap.Length < 5)
                    return;

                // The protobuf payload starts after the type byte.
                ClickKeyPadStatus clickStatus = ClickKeyPadStatus.Parser.ParseFrom(rawKeyMap, 1, rawKeyMap.Length - 1);


                // A key is enabled as a button only once the device reports its field. A missing
                // field leaves the key's previous state as it was.
                if (clickStatus.HasButtonPlus)
                {
                    PadKeys[13].DisabledAsButton = false;
                    PadKeys[13].Pressed = clickStatus.ButtonPlus == PlayButtonStatus.On;
                }
                if (clickStatus.HasButtonMinus)
                {
                    PadKeys[12].DisabledAsButton = false;
                    PadKeys[12].Pressed = clickStatus.ButtonMinus == PlayButtonStatus.On;
                }

            }
        }

        #endregion
        #endregion

        #region Properties

        #endregion

        #region Constructor
        public ZwiftClickService()
        {
            StatusUnchangedEvent += HandleButtonStatusUnchanged;
            StatusChangedEvent += HandleButtonStatusChanged;
            HandshakeExchangeCompleteEvent += HandleHandshakeExchangeCompleted;
        }
        #endregion

        #region Manage Commands to Hub

        public override async Task Start(CancellationToken cancel)
        {
            await base.Start(cancel);
        }

        public override void Dispose()
        {
            StatusUnchangedEvent -= HandleButtonStatusUnchanged;
            StatusChangedEvent -= HandleButtonStatusChanged;
            base.Dispose();
        }

        private async void HandleHandshakeExchangeCompleted()
        {
        }

        #endregion
        #region Manage received data from Hub

        /// <summary>
        /// A repeated notification carries no new key state, so only the long-press check runs.
        /// </summary>
        private void HandleButtonStatusUnchanged(byte[] plainMessage)
        {
            ZwiftKeyMap.CheckLongPress();
        }

        private void HandleButtonStatusChanged(byte[] plainMessage)
        {
            // Receives the trimmed plaintext with its leading type byte still in place.
            ZwiftKeyMap.UpdateKeyStatus(plainMessage);
        }

        #endregion
    }


}
