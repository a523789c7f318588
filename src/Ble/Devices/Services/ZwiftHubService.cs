/*
 * Exposes a Zwift Hub trainer as power, cadence, heart-rate and control services over the
 * unencrypted Zwift base channel. When the RideOn handshake completes, it sends an info request.
 * After that, each notification starting with 0x03 is parsed as riding data into the measurement
 * properties, and measurement-changed events fire. Control calls encode simulation, power target,
 * weights and gear ratio as HubCommand protobuf messages and hand them to Send, which adds the
 * 0x04 prefix and writes through SendCommand. LastSimulation, LastPhysical and LastPower record
 * what was last sent, so unchanged settings are skipped.
 */
using BLEReceiver.Ble.Devices.Services.Protobuf.Zwift;
using Google.Protobuf;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ble.Devices.Services
{
    /// <summary>   Zwift Hub Service BLE Service. </summary>
    /// <remarks>   2020-06-11. </remarks>
    /// <seealso cref="Ble.Devices.Services.ZwiftBaseService"/>
    internal class ZwiftHubService : ZwiftBaseService, IPowerService, ICadenceService, IHeartRateService, IFTMSControlService
    {
        /// <summary>
        /// Starts at 0, so a first SetPowerTarget(0) sends nothing.
        /// </summary>
        private short LastPower;

        #region Implementation of Service
        public override Guid ServiceUuid => ServiceFactory.ZwiftService_UUID;
        #endregion
        #region Implementation of ZwiftBaseService
        protected override bool EncryptedProtocol => false;
        #endregion
        #region Impementation of IPowerService
        public bool IsTreadMill { get; private set; } = false;

        /// <summary>
        /// Power -1, Speed -1, Cadence 255 and HeartRate 0xFFFF mean no reading yet. The
        /// constructor sets them, and the validity properties test for them.
        /// </summary>
        public short Power { get; private set; }
        public float Speed { get; private set; }
        public byte Cadence { get; private set; }
        public bool IsPowerValid => Power != -1;

        public bool IsSpeedValid => Speed != -1;

        public bool IsCadenceValid => Cadence != 255;

        public ushort HeartRate { get; private set; }
        public ushort Energy => 0xFFFF;
        public ushort RRInterval => 0xFFFF;
        public bool IsHeartRateValid => HeartRate != 0xFFFF;
        public bool IsEnergyValid => false;
        public bool IsRRIntervalValid => false;
        public bool IsCadenceSupported => true;
        public bool IsSpeedSupported => true;
        public bool IsPowerSupported => true;
        public bool IsHeartRateSupported => true;
        public bool HasNativeGearing => true;
        public bool IsIndoorBike { get; private set; } = true;

        #endregion
        #region Constructor


        /// <summary>
        /// Hold the values last sent. A field whose Has flag is not set counts as never sent and is
        /// included on the next call.
        /// </summary>
        private SimulationParam LastSimulation = new SimulationParam();
        private PhysicalParam LastPhysical = new PhysicalParam();

        public ZwiftHubService()
        {
            Power = -1;
            Speed = -1;
            Cadence = 255;
            HeartRate = 0xFFFF;
            StatusChangedEvent += HandleStatusChanged;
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
            StatusChangedEvent -= HandleStatusChanged;
            HandshakeExchangeCompleteEvent -= HandleHandshakeExchangeCompleted;
            base.Dispose();
        }

        private async void HandleHandshakeExchangeCompleted()
        {
            // SendRequestInfo is async void, so this handler does not wait for the write.
            SendRequestInfo(0);
        }

        #endregion
        #region Manage received data from Hub

        private void HandleStatusChanged(byte[] plainMessage)
        {
            // Other message types are ignored here. Only the type byte is skipped before parsing.
            if (plainMessage[0] == 0x03)
            {
                HubRidingData riderData = HubRidingData.Parser.ParseFrom(plainMessage.Skip(1).ToArray());
                // The protobuf values are narrowed by casts to short, byte and ushort.
                Power = (short)riderData.Power;
                Cadence = (byte)riderData.Cadence;
                HeartRate = (ushort)riderData.HR;
                // Speed arrives in hundredths of km/h and is kept in m/s, so 3420 becomes 9.5.
                Speed = riderData.SpeedX100 / 100f / 3.6f;
                // All three events fire for every riding message, even when no value changed.
                FireMeasurementChangedEvent(typeof(IPowerService));
                FireMeasurementChangedEvent(typeof(ICadenceService));
                FireMeasurementChangedEvent(typeof(IHeartRateService));
                BLEReceiver.Log.Verbose($"ZwiftHubService New measurements Power {Power} Cadence {Cadence} Speed {Speed} HeartRate {HeartRate} U1 {riderData.Unknown1} U2 {riderData.Unknown2}");

            }
        }


        #endregion

        #region Implementation of virtual shifting
        public async Task SetSimulationParameters(float gradientPercentage, float windspeedMpS, float rollingResistanceCoeff, float KWind, float drafting)
        {
            bool updatedParams = false;
            // Only fields whose scaled value differs from the last one sent are set, so the
            // message carries just the changes.
            SimulationParam simulationParameters = new SimulationParam();

            if ((!LastSimulation.HasInclineX100) || (LastSimulation.InclineX100 != (short)(gradientPercentage * 100)))
            {
                // Gradient in percent times 100, truncated by the cast, so 2.5 % becomes 250.
                simulationParameters.InclineX100 = (short)(gradientPercentage * 100);
                LastSimulation.InclineX100 = simulationParameters.InclineX100;
                updatedParams = true;
            }
            if ((!LastSimulation.HasWind) || LastSimulation.Wind != (short)(windspeedMpS * 100))
            {
                // Wind speed in m/s times 100, so 1.5 m/s becomes 150.
                simulationParameters.Wind = (short)(windspeedMpS * 100);
                LastSimulation.Wind = simulationParameters.Wind;
                updatedParams = true;
            }
            if ((!LastSimulation.HasCrr) || LastSimulation.Crr != (ushort)(rollingResistanceCoeff * 100000))
            {
                // Rolling resistance coefficient times 100000, truncated to ushort.
                simulationParameters.Crr = (ushort)(rollingResistanceCoeff * 100000);
                LastSimulation.Crr = simulationParameters.Crr;
                updatedParams = true;
            }
            // KWind and drafting are multiplied before scaling, so 0.5 and 1.0 give 5000. A change
            // in either one resends the field.
            if ((!LastSimulation.HasCWa) || LastSimulation.CWa != (ushort)(KWind * drafting * 10000))
            {
                simulationParameters.CWa = (ushort)(KWind * drafting * 10000);
                LastSimulation.CWa = simulationParameters.CWa;
                updatedParams = true;
            }

            if (updatedParams)
            {
                HubCommand hubCommand = new HubCommand { Simulation = simulationParameters };
                BLEReceiver.Log.Debug($"ZwiftHubService set simulation params %={hubCommand.Simulation.InclineX100} " +
                                      $"w={hubCommand.Simulation.Wind} Crr={hubCommand.Simulation.Crr} CWa={hubCommand.Simulation.CWa}");
                // Send is async void, so this method returns before the write finishes.
                Send(hubCommand.ToByteArray());
            }
        }


        public async Task SetPowerTarget(short power)
        {
            // Clearing the stored simulation makes the next SetSimulationParameters send all four
            // fields again.
            if ((LastSimulation.HasCrr) || (LastSimulation.HasCWa) || (LastSimulation.HasWind) || (LastSimulation.HasInclineX100))
            {
                LastSimulation.ClearCrr();
                LastSimulation.ClearCWa();
                LastSimulation.ClearWind();
                LastSimulation.ClearInclineX100();
            }
            // Only a changed target is sent. The stored value is updated before the write, so an
            // identical call does not send it again even if the write failed.
            if (LastPower != power)
            {
                LastPower = power;
                HubCommand hubCommand = new HubCommand { PowerTarget = (uint)power };
                Send(hubCommand.ToByteArray());
                BLEReceiver.Log.Debug($"ZwiftHubService set Power target to {hubCommand.PowerTarget}");
            }
        }

        public Task SetWeights(float userWeight, float vehicleWeight)
        {
            // Both weights are sent together whenever either one differs, for example 75.5 kg
            // becomes 7550.
            if ((!LastPhysical.HasRiderWeightx100) || (!LastPhysical.HasBikeWeightx100) ||
                (LastPhysical.RiderWeightx100 != (uint)(userWeight * 100)) || (LastPhysical.BikeWeightx100 != (uint)(vehicleWeight * 100)))
            {
                HubCommand hubCommand = new HubCommand { Physical = new PhysicalParam { RiderWeightx100 = (uint)(userWeight * 100), BikeWeightx100 = (uint)(vehicleWeight * 100) } };
                LastPhysical.RiderWeightx100 = hubCommand.Physical.RiderWeightx100;
                LastPhysical.BikeWeightx100 = hubCommand.Physical.BikeWeightx100;
                Send(hubCommand.ToByteArray());
                BLEReceiver.Log.Debug($"ZwiftHubService set weights to bike={hubCommand.Physical.BikeWeightx100} rider={hubCommand.Physical.RiderWeightx100}");
            }

            return Task.CompletedTask;
        }
        #endregion

        #region Implementation of Zwift BLE Protocol

        /// <summary>   Sends a command. </summary>
        /// <remarks>   2021-02-12. </remarks>
        protected async void Send(byte[] commandContent)
        {
            // 0x04 is a prefix to send normal commands
            var command = new byte[] { 0x04 }.Concat(commandContent).ToArray();

            // The 0x04 prefix is part of the plaintext handed to SendCommand. Success or failure
            // is only logged.
            if (await SendCommand(command))
            {
                BLEReceiver.Log.Verbose("ZwiftHubService SENDING command " + System.BitConverter.ToString(command));
            }
            else
            {
                BLEReceiver.Log.Error("ZwiftHubService FAILS SENDING command " + System.BitConverter.ToString(command));
            }
        }

        /// <summary>   Sends a request information. </summary>
        /// <remarks>   2021-02-12. </remarks>
        private async void SendRequestInfo(uint value)
        {
            HubRequest hubRequest = new HubRequest { DataId = value };
            // Info requests use the 0x00 prefix rather than the 0x04 command prefix, and the send
            // result is ignored.
            var command = new byte[] { 0x00 }.Concat(hubRequest.ToByteArray()).ToArray();

            BLEReceiver.Log.Verbose("ZwiftHubService SENDING Info Request command " + System.BitConverter.ToString(command));
            await SendCommand(command);

        }

        /// <summary>
        /// Accepted and do nothing.
        /// </summary>
        public Task SetBasicResistance(byte resistancePct) => Task.CompletedTask;

        public Task SetIncline(float gradientPercentage) => Task.CompletedTask;

        public Task SetGearRatio(float gearRatio)
        {
            // The gear ratio is sent times 10000 and only when it changes, so 2.5 becomes 25000.
            if ((!LastPhysical.HasGearRatioX10000) || LastPhysical.GearRatioX10000 != (uint)(gearRatio * 10000))
            {
                HubCommand hubCommand = new HubCommand { Physical = new PhysicalParam { GearRatioX10000 = (uint)(gearRatio * 10000) } };
                LastPhysical.GearRatioX10000 = hubCommand.Physical.GearRatioX10000;
                Send(hubCommand.ToByteArray());
                BLEReceiver.Log.Debug($"ZwiftHubService set gear ratio {hubCommand.Physical.GearRatioX10000}");
            }

            return Task.CompletedTask;
        }
        #endregion
    }
}
