/*
 * Runs the handshake and message channel that the Zwift device services share over three
 * characteristics. Start checks that indications are on. When EncryptedProtocol is true it also
 * gets a crypto context and the local public key. It then writes a RideOn message to the control
 * point. Replies arrive in OnIndicationReceived, which on RideOn installs the remote key if needed
 * and raises HandshakeExchangeCompleteEvent; it also answers pings and logs device information.
 * OnNotificationReceived decrypts when needed and raises StatusChangedEvent, or
 * StatusUnchangedEvent for a repeat. SendCommand refuses encrypted sends until the handshake has
 * set KeyExchangeComplete, and Dispose releases the crypto context.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ble.Devices.Services
{
    /// <summary>   The Zwift base service. </summary>
    /// <remarks>   2021-02-08. </remarks>
    /// <seealso cref="Ble.Devices.Services.BLEBaseService"/>
    internal abstract class ZwiftBaseService : BLEBaseService
    {
        public enum ZwiftManufacturerType
        {
            HubClassic = 0x01,
            PlayRight = 0x02,
            PlayLeft = 0x03,
            RideRight = 0x07,
            RideLeft = 0x08,
            Click = 0x09,
        }
        public const ushort ZwiftBLEManufacturerId = 0x094A; // Zwift BLE Manufacturer ID

        private const string NOTIFICATION_CHAR_UUID = "00000002-19ca-4651-86e5-fa29dcdd09d1";
        private const string CONTROL_POINT_CHAR_UUID = "00000003-19ca-4651-86e5-fa29dcdd09d1";
        private const string INDICATION_CHAR_UUID = "00000004-19ca-4651-86e5-fa29dcdd09d1";


        #region Properties
        /// <summary>
        /// Subclasses override this to pick between the plain RideOn handshake and the key exchange
        /// with encrypted notifications and commands. It is read on every handshake, notification
        /// and send, so it must not change for an instance.
        /// </summary>
        protected virtual bool EncryptedProtocol => false;
        #endregion

        /// <summary>
        /// Each device has its own buffer; bytes 0-5 also serve as the prefix of the ping reply.
        /// </summary>
        byte[] PublicKeyExchangeMessage = new byte[72];
        /// <summary>
        /// Each device has its own; Start resets it, so this device's encrypted traffic waits for
        /// its own exchange.
        /// </summary>
        bool KeyExchangeComplete = false;

        // encrypted channel
        private const string NOTIFICATION_CHAR_NAME = "Zwift Notifications";
        private const string CONTROL_POINT_CHAR_NAME = "Zwift Control Point";
        private const string INDICATION_CHAR_NAME = "Zwift Indications";

        const float MAX_ANGLE_VALUE = 35.0f;
        /// <summary>
        /// Holds the local public key from the crypto wrapper, 65 bytes, and is set only when
        /// EncryptedProtocol is true. Its first byte is never sent.
        /// </summary>
        private byte[] PublicKeyRawByteArray;
        /// <summary>
        /// Holds the last kept plaintext for repeat detection. It starts as 20 zero bytes, while
        /// decrypted buffers are at least 35 long, so the first notification can never count as
        /// unchanged.
        /// </summary>
        private byte[] lastReceivedBuffer;

        public delegate void NewMessageDelegate (byte[] message);
        /// <summary>
        /// StatusChangedEvent gets a copy trimmed to the plaintext length. StatusUnchangedEvent
        /// gets the stored buffer, zero padding included.
        /// </summary>
        public event NewMessageDelegate StatusChangedEvent;
        public event NewMessageDelegate StatusUnchangedEvent;
        /// <summary>
        /// Raised from the indication handler once a RideOn reply is accepted; for encrypted
        /// devices, only after the remote key has been set.
        /// </summary>
        public event Action HandshakeExchangeCompleteEvent;

        /// <summary>
        /// NO_CONTEXT until a context is obtained. It is checked after GetDeviceCryptoContext and
        /// passed to FreeDeviceCryptoContext even if none was obtained.
        /// </summary>
        private byte cryptoContextId = BLEReceiver.Crypto.BLECryptoWrapper.NO_CONTEXT;

        /// <summary>   Constructor. </summary>
        /// <remarks>   2021-02-13. </remarks>
        public ZwiftBaseService()
        {
            // Register the encrypted channel 
            lastReceivedBuffer = new byte[20];
            // Notifications and indications get handlers. The control point is only written to, so
            // it registers none.
            AddSupportedCharUuid(NOTIFICATION_CHAR_UUID, OnNotificationReceived, NOTIFICATION_CHAR_NAME, true);
            AddSupportedCharUuid(CONTROL_POINT_CHAR_UUID, null, CONTROL_POINT_CHAR_NAME, true);
            AddSupportedCharUuid(INDICATION_CHAR_UUID, OnIndicationReceived, INDICATION_CHAR_NAME, true);
        }

        public override async Task Start(CancellationToken cancel)
        {
            if (CharsConfigured)
            {
                KeyExchangeComplete = false;
                // Without indications on this characteristic no handshake is written, but
                // base.Start still runs.
                if (await AreIndicationsEnabled(INDICATION_CHAR_UUID))
                {
                    if (EncryptedProtocol)
                    {
                        // If no context is available, the device is disconnected and Start returns
                        // before base.Start.
                        cryptoContextId = BLEReceiver.Crypto.BLECryptoWrapper.GetDeviceCryptoContext();

                        if (cryptoContextId == BLEReceiver.Crypto.BLECryptoWrapper.NO_CONTEXT)
                        {
                            BLEReceiver.Log.Error($"Zwift Base Service Could not get Crypto context from BLECrypto {cryptoContextId}");
                            ParentDevice.Disconnect();
                            return;
                        }
                        
                        // get only the public key, so keep 65 bytes
                        PublicKeyRawByteArray = new byte[65];
                        // If the key material can't be read, Start returns without writing the
                        // handshake and without calling base.Start.
                        if (!BLEReceiver.Crypto.BLECryptoWrapper.GetLocalPublicKeyMaterial(cryptoContextId, PublicKeyRawByteArray, PublicKeyRawByteArray.Length))
                        {
                            BLEReceiver.Log.Error("Could not retrieve public key material from BLECryptoWrapper");
                            return;
                        }
                        
                    }

                    // The value read is only logged and does not affect the handshake.
                    var indicationBuffer = await Read(INDICATION_CHAR_UUID);
                    if (indicationBuffer.Length > 0)
                    {
                        BLEReceiver.Log.Debug("Zwift Base Service Reading from 0x1e " + System.BitConverter.ToString(indicationBuffer));
                    }

                    // Initiate handshake sending RideOn\x01\x02 + 64 byte public key
                    PublicKeyExchangeMessage[0] = 0x52; // R
                    PublicKeyExchangeMessage[1] = 0x69; // i
                    PublicKeyExchangeMessage[2] = 0x64; // d
                    PublicKeyExchangeMessage[3] = 0x65; // e
                    PublicKeyExchangeMessage[4] = 0x4F; // O
                    PublicKeyExchangeMessage[5] = 0x6E; // n

                    if (EncryptedProtocol)
                    {
                        PublicKeyExchangeMessage[6] = 0x01;
                        PublicKeyExchangeMessage[7] = 0x02;
                        // Copies 64 key bytes starting after the key's first byte, so 8 + 64 fill
                        // the 72-byte buffer exactly. The receive side puts 0x04 back in front of
                        // the peer's key.
                        System.Array.Copy(PublicKeyRawByteArray, 1, PublicKeyExchangeMessage, 8, PublicKeyRawByteArray.Length - 1);
                        await WriteNoResp(CONTROL_POINT_CHAR_UUID, PublicKeyExchangeMessage);
                    }
                    else
                    {
                        // Plain devices get only the six RideOn bytes, with no version bytes or
                        // key.
                        var firstPartMessage = new byte[6];
                        System.Array.Copy(PublicKeyExchangeMessage, 0, firstPartMessage, 0, firstPartMessage.Length);
                        await WriteNoResp(CONTROL_POINT_CHAR_UUID, firstPartMessage);
                    }
                }
            }


            // Reached on every path except the two early returns above.
            await base.Start(cancel);
        }
        public override void Dispose()
        {
            BLEReceiver.Crypto.BLECryptoWrapper.FreeDeviceCryptoContext(cryptoContextId);
            base.Dispose();
        }

        /// <summary>
        /// Being async void, this gives the caller no task, so the ping write finishes on its own.
        /// </summary>
        private async void OnIndicationReceived(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            // Shorter messages keep the empty string and fall through to the first-byte checks.
            string handshakeMessage = "";
            if (data.Length >= 6)
            {
                handshakeMessage = System.Text.Encoding.UTF8.GetString(data, 0, 6);
            }

            // For a plain device, this reply completes the handshake at once, whatever its length.
            if (handshakeMessage == "RideOn")
            {
                if (!EncryptedProtocol)
                {
                    BLEReceiver.Log.Information($"Zwift RideOn handshake received correctly");
                    HandshakeExchangeCompleteEvent?.Invoke();
                }
                else if (data.Length == 72)
                {
                    // need to introduce public key format for conversion of buffer
                    var concatMessage = new byte[1 + data.Length - 8];
                    // For a 72-byte reply this builds 1 + 64 = 65 bytes: 0x04 and then the peer's
                    // key from offset 8, the same length as the local key buffer.
                    concatMessage[0] = 0x04;
                    System.Array.Copy(data, 8, concatMessage, 1, data.Length - 8);
                    if (!BLEReceiver.Crypto.BLECryptoWrapper.SetRemotePublicKeyMaterial(cryptoContextId, concatMessage, concatMessage.Length))
                    {
                        BLEReceiver.Log.Error("Error setting remote public key");
                    }
                    else
                    {
                        BLEReceiver.Log.Information($"Zwift Base Service Crypto keys calculated correctly context {cryptoContextId}");
                        // Set before the event fires, so handlers that send commands pass the
                        // check in SendCommand.
                        KeyExchangeComplete = true;
                        HandshakeExchangeCompleteEvent?.Invoke();
                    }

                }
                else
                {
                    BLEReceiver.Log.Error($"Incorrect message size for key exchange");
                }
            }
            else if (data[0] == 0x3C) // < 
            {
                // A message starting with 0x3C carries a protobuf DeviceInformation after its
                // first byte. It is parsed only to be logged.
                BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.DeviceInformation deviceInformationMessage =
                     BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.DeviceInformation.Parser.ParseFrom((data.Skip(1)).ToArray());
                
                BLEReceiver.Log.Debug($"Zwift Device Information message {deviceInformationMessage}");
            }
            else if (data[0] == 0x2a) // *
            {
                // The reply reuses the first six bytes of the handshake buffer, which Start fills,
                // and appends 2 and 0.
                var pingMessage = new byte[8];
                System.Array.Copy(PublicKeyExchangeMessage, 0, pingMessage, 0, 6);
                pingMessage[6] = 2;
                pingMessage[7] = 0;
                await WriteNoResp(CONTROL_POINT_CHAR_UUID, pingMessage);
            }
            else
            {
                BLEReceiver.Log.Warning($"Zwift device indicating {data.Length} bytes of UNKNOWN data {BitConverter.ToString(data)}");
            }
        }

        private void OnNotificationReceived(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            // Decrypt, and just compare
            if ((EncryptedProtocol) && (data.Length <= 8 || !KeyExchangeComplete))
            {
                return;
            }
            // The buffer is at least 35 bytes even for short messages. Bytes past ret stay zero
            // and are part of the repeat comparison below.
            byte[] decryptedMessage = new byte[Math.Max(35, data.Length)];
            int ret;

            if (EncryptedProtocol)
            {
                // Decrypt returns the plaintext length; zero or less is treated as an error,
                // logged and dropped.
                ret = BLEReceiver.Crypto.BLECryptoWrapper.Decrypt(cryptoContextId, data, data.Length, decryptedMessage);
            }
            else
            {
                // Plain devices copy the data as received, so ret is the received length.
                ret = data.Length;
                System.Array.Copy(data, decryptedMessage, ret);
            }


            if (ret <= 0)
            {

                BLEReceiver.Log.Error($"Zwift event Error Decrypting message: code {ret}");
                return;
            }

            // Compares the whole padded buffer, not just the first ret bytes. A repeat raises
            // StatusUnchangedEvent and stops here.
            if (decryptedMessage.SequenceEqual(lastReceivedBuffer))
            {
                StatusUnchangedEvent?.Invoke(lastReceivedBuffer);
                return;
            }

            // Messages starting with 0x15 or 0x19 are still passed on below but never become the
            // reference, so each repeat of one is reported as changed.
            if ((decryptedMessage[0] != 0x15) && (decryptedMessage[0] != 0x19))
            {
                lastReceivedBuffer = decryptedMessage;
            }


            var plainBuffer = new byte[ret];
            System.Array.Copy(decryptedMessage, plainBuffer, ret);
            BLEReceiver.Log.Verbose("Zwift Base service (" + ParentDevice.DeviceName + ") Data received " + System.BitConverter.ToString(plainBuffer));

            StatusChangedEvent?.Invoke(plainBuffer);

        }

        /// <summary>
        /// Returns true only when the write with response succeeds. An encrypted send also returns
        /// false, without writing, when Encrypt returns anything but the message length plus 8.
        /// </summary>
        protected async Task <bool> SendCommand(byte[] message)
        {

            bool sent = false;

            if (EncryptedProtocol)
            {
                if (!KeyExchangeComplete)
                {
                    BLEReceiver.Log.Warning($"ZwiftBaseService ({ParentDevice.DeviceName}) SendCommand called before key exchange complete");
                    return false;
                }
                // The ciphertext is expected to be 8 bytes longer than the plaintext, so 10 bytes
                // in give 18 out.
                var encryptedData = new byte[message.Length + 8];
                if (BLEReceiver.Crypto.BLECryptoWrapper.Encrypt(cryptoContextId, message, message.Length, encryptedData) == encryptedData.Length)
                {
                    sent = await WriteWithResp(CONTROL_POINT_CHAR_UUID, encryptedData);
                }
            }
            else
            {
                sent = await WriteWithResp(CONTROL_POINT_CHAR_UUID, message);
            }

            return sent;
        }

    }
}
