#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BLEReceiver.Ble.Devices.Services.Protobuf.Zwift {

  /// <summary>Holder for reflection information generated from Zwift.proto</summary>
  public static class ZwiftReflection {

    #region Descriptor
    /// <summary>File descriptor for Zwift.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The static constructor always finishes before this getter first runs, so the getter needs
      // no null check or lazy setup. If that constructor threw, any access to the class fails with
      // a TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor assigns this field, and it does so exactly once. Every later
    /// read through Descriptor returns that same instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this constructor once, on the first access to any static member, and it runs
    /// under the runtime's own type-initialisation lock. Callers on several threads therefore
    /// cannot observe a half-built descriptor.
    /// </summary>
    static ZwiftReflection() {
      // The serialized descriptor is split into string pieces, joined with string.Concat and then
      // decoded from base64. Any change to a piece must keep valid base64 and a valid descriptor.
      // A malformed string makes FromBase64String throw FormatException, which leaves the whole
      // class unusable.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cgtad2lmdC5wcm90bxIRQkxFUmVjZWl2ZXIuWndpZnQiHAoKSHViUmVxdWVz",
            "dBIOCgZEYXRhSWQYASABKA0icgoNSHViUmlkaW5nRGF0YRINCgVQb3dlchgB",
            "IAEoDRIPCgdDYWRlbmNlGAIgASgNEhEKCVNwZWVkWDEwMBgDIAEoDRIKCgJI",
            "UhgEIAEoDRIQCghVbmtub3duMRgFIAEoDRIQCghVbmtub3duMhgGIAEoDSJO",
            "Cg9TaW11bGF0aW9uUGFyYW0SDAoEV2luZBgBIAEoERITCgtJbmNsaW5lWDEw",
            "MBgCIAEoERILCgNDV2EYAyABKA0SCwoDQ3JyGAQgASgNIlkKDVBoeXNpY2Fs",
            "UGFyYW0SFwoPR2VhclJhdGlvWDEwMDAwGAIgASgNEhYKDkJpa2VXZWlnaHR4",
            "MTAwGAQgASgNEhcKD1JpZGVyV2VpZ2h0eDEwMBgFIAEoDSKNAQoKSHViQ29t",
            "bWFuZBITCgtQb3dlclRhcmdldBgDIAEoDRI2CgpTaW11bGF0aW9uGAQgASgL",
            "MiIuQkxFUmVjZWl2ZXIuWndpZnQuU2ltdWxhdGlvblBhcmFtEjIKCFBoeXNp",
            "Y2FsGAUgASgLMiAuQkxFUmVjZWl2ZXIuWndpZnQuUGh5c2ljYWxQYXJhbSLR",
            "AwoQUGxheUtleVBhZFN0YXR1cxI1CghSaWdodFBhZBgBIAEoDjIjLkJMRVJl",
            "Y2VpdmVyLlp3aWZ0LlBsYXlCdXR0b25TdGF0dXMSOAoLQnV0dG9uX1lfVXAY",
            "AiABKA4yIy5CTEVSZWNlaXZlci5ad2lmdC5QbGF5QnV0dG9uU3RhdHVzEjoK",
            "DUJ1dHRvbl9aX0xlZnQYAyABKA4yIy5CTEVSZWNlaXZlci5ad2lmdC5QbGF5",
            "QnV0dG9uU3RhdHVzEjsKDkJ1dHRvbl9BX1JpZ2h0GAQgASgOMiMuQkxFUmVj",
            "ZWl2ZXIuWndpZnQuUGxheUJ1dHRvblN0YXR1cxI6Cg1CdXR0b25fQl9Eb3du",
            "GAUgASgOMiMuQkxFUmVjZWl2ZXIuWndpZnQuUGxheUJ1dHRvblN0YXR1cxI2",
            "CglCdXR0b25fT24YBiABKA4yIy5CTEVSZWNlaXZlci5ad2lmdC5QbGF5QnV0",
            "dG9uU3RhdHVzEjkKDEJ1dHRvbl9TaGlmdBgHIAEoDjIjLkJMRVJlY2VpdmVy",
            "Llp3aWZ0LlBsYXlCdXR0b25TdGF0dXMSEQoJQW5hbG9nX0xSGAggASgREhEK",
            "CUFuYWxvZ19VRBgJIAEoESJOChVQbGF5Q29tbWFuZFBhcmFtZXRlcnMSDgoG",
            "cGFyYW0xGAEgASgNEg4KBnBhcmFtMhgCIAEoDRIVCg1IYXB0aWNQYXR0ZXJu",
            "GAMgASgNIloKE1BsYXlDb21tYW5kQ29udGVudHMSQwoRQ29tbWFuZFBhcmFt",
            "ZXRlcnMYASABKAsyKC5CTEVSZWNlaXZlci5ad2lmdC5QbGF5Q29tbWFuZFBh",
            "cmFtZXRlcnMiTgoLUGxheUNvbW1hbmQSPwoPQ29tbWFuZENvbnRlbnRzGAIg",
            "ASgLMiYuQkxFUmVjZWl2ZXIuWndpZnQuUGxheUNvbW1hbmRDb250ZW50cyIY",
            "CgRJZGxlEhAKCFVua25vd24yGAIgASgNImIKElJpZGVBbmFsb2dLZXlQcmVz",
            "cxI3CghMb2NhdGlvbhgBIAEoDjIlLkJMRVJlY2VpdmVyLlp3aWZ0LlJpZGVB",
            "bmFsb2dMb2NhdGlvbhITCgtBbmFsb2dWYWx1ZRgCIAEoESJQChJSaWRlQW5h",
            "bG9nS2V5R3JvdXASOgoLR3JvdXBTdGF0dXMYASADKAsyJS5CTEVSZWNlaXZl",
            "ci5ad2lmdC5SaWRlQW5hbG9nS2V5UHJlc3MipAEKEFJpZGVLZXlQYWRTdGF0",
            "dXMSEQoJQnV0dG9uTWFwGAEgASgNEkAKEUFuYWxvZ0J1dHRvbkdyb3VwGAIg",
            "ASgLMiUuQkxFUmVjZWl2ZXIuWndpZnQuUmlkZUFuYWxvZ0tleUdyb3VwEjsK",
            "DEFuYWxvZ0J1dHRvbhgDIAMoCzIlLkJMRVJlY2VpdmVyLlp3aWZ0LlJpZGVB",
            "bmFsb2dLZXlQcmVzcyKIAQoRQ2xpY2tLZXlQYWRTdGF0dXMSOAoLQnV0dG9u",
            "X1BsdXMYASABKA4yIy5CTEVSZWNlaXZlci5ad2lmdC5QbGF5QnV0dG9uU3Rh",
            "dHVzEjkKDEJ1dHRvbl9NaW51cxgCIAEoDjIjLkJMRVJlY2VpdmVyLlp3aWZ0",
            "LlBsYXlCdXR0b25TdGF0dXMi9wEKGERldmljZUluZm9ybWF0aW9uQ29udGVu",
            "dBIQCghVbmtub3duMRgBIAEoDRIXCg9Tb2Z0d2FyZVZlcnNpb24YAiADKA0S",
            "EgoKRGV2aWNlTmFtZRgDIAEoCRIQCghVbmtub3duNBgEIAEoDRIQCghVbmtu",
            "b3duNRgFIAEoDRIUCgxTZXJpYWxOdW1iZXIYBiABKAkSFwoPSGFyZHdhcmVW",
            "ZXJzaW9uGAcgASgJEhEKCVJlcGx5RGF0YRgIIAMoDRIQCghVbmtub3duORgJ",
            "IAEoDRIRCglVbmtub3duMTAYCiABKA0SEQoJVW5rbm93bjEzGA0gASgNIpIB",
            "CgpTdWJDb250ZW50EjwKB0NvbnRlbnQYASABKAsyKy5CTEVSZWNlaXZlci5a",
            "d2lmdC5EZXZpY2VJbmZvcm1hdGlvbkNvbnRlbnQSEAoIVW5rbm93bjIYAiAB",
            "KA0SEAoIVW5rbm93bjQYBCABKA0SEAoIVW5rbm93bjUYBSABKA0SEAoIVW5r",
            "bm93bjYYBiABKA0iXQoRRGV2aWNlSW5mb3JtYXRpb24SFQoNSW5mb3JtYXRp",
            "b25JZBgBIAEoDRIxCgpTdWJDb250ZW50GAIgASgLMh0uQkxFUmVjZWl2ZXIu",
            "WndpZnQuU3ViQ29udGVudCojChBQbGF5QnV0dG9uU3RhdHVzEgYKAk9OEAAS",
            "BwoDT0ZGEAEqkwIKDlJpZGVCdXR0b25NYXNrEgwKCExFRlRfQlROEAESCgoG",
            "VVBfQlROEAISDQoJUklHSFRfQlROEAQSDAoIRE9XTl9CVE4QCBIJCgVBX0JU",
            "ThAQEgkKBUJfQlROECASCQoFWV9CVE4QQBIKCgVaX0JUThCAAhISCg1TSEZU",
            "X1VQX0xfQlROEIAEEhIKDVNIRlRfRE5fTF9CVE4QgAgSEgoNUE9XRVJVUF9M",
            "X0JUThCAEBIQCgtPTk9GRl9MX0JUThCAIBISCg1TSEZUX1VQX1JfQlROEIBA",
            "EhMKDVNIRlRfRE5fUl9CVE4QgIABEhMKDVBPV0VSVVBfUl9CVE4QgIAEEhEK",
            "C09OT0ZGX1JfQlROEICACCo7ChJSaWRlQW5hbG9nTG9jYXRpb24SCAoETEVG",
            "VBAAEgkKBVJJR0hUEAESBgoCVVAQAhIICgRET1dOEANCMqoCL0JMRVJlY2Vp",
            "dmVyLkJsZS5EZXZpY2VzLlNlcnZpY2VzLlByb3RvYnVmLlp3aWZ0"));
      // The empty FileDescriptor array means no dependency descriptors are passed in. The outer
      // GeneratedClrTypeInfo lists the three enum types, then null for extensions, then one entry
      // per message class. The library pairs these entries with the descriptor's enums and
      // messages by position, so reordering them without changing the bytes would tie fields to
      // the wrong CLR types. The property-name arrays follow field order too; for example,
      // HubRidingData's six names, Power through Unknown2, match its six fields. The four nulls in
      // each entry mean that message declares no oneofs, nested enums, extensions or nested
      // messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayButtonStatus), typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideButtonMask), typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideAnalogLocation), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.HubRequest), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.HubRequest.Parser, new[]{ "DataId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.HubRidingData), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.HubRidingData.Parser, new[]{ "Power", "Cadence", "SpeedX100", "HR", "Unknown1", "Unknown2" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.SimulationParam), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.SimulationParam.Parser, new[]{ "Wind", "InclineX100", "CWa", "Crr" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PhysicalParam), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PhysicalParam.Parser, new[]{ "GearRatioX10000", "BikeWeightx100", "RiderWeightx100" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.HubCommand), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.HubCommand.Parser, new[]{ "PowerTarget", "Simulation", "Physical" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayKeyPadStatus), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayKeyPadStatus.Parser, new[]{ "RightPad", "ButtonYUp", "ButtonZLeft", "ButtonARight", "ButtonBDown", "ButtonOn", "ButtonShift", "AnalogLR", "AnalogUD" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayCommandParameters), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayCommandParameters.Parser, new[]{ "Param1", "Param2", "HapticPattern" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayCommandContents), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayCommandContents.Parser, new[]{ "CommandParameters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayCommand), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.PlayCommand.Parser, new[]{ "CommandContents" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.Idle), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.Idle.Parser, new[]{ "Unknown2" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideAnalogKeyPress), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideAnalogKeyPress.Parser, new[]{ "Location", "AnalogValue" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideAnalogKeyGroup), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideAnalogKeyGroup.Parser, new[]{ "GroupStatus" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideKeyPadStatus), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.RideKeyPadStatus.Parser, new[]{ "ButtonMap", "AnalogButtonGroup", "AnalogButton" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.ClickKeyPadStatus), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.ClickKeyPadStatus.Parser, new[]{ "ButtonPlus", "ButtonMinus" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.DeviceInformationContent), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.DeviceInformationContent.Parser, new[]{ "Unknown1", "SoftwareVersion", "DeviceName", "Unknown4", "Unknown5", "SerialNumber", "HardwareVersion", "ReplyData", "Unknown9", "Unknown10", "Unknown13" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.SubContent), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.SubContent.Parser, new[]{ "Content", "Unknown2", "Unknown4", "Unknown5", "Unknown6" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.DeviceInformation), global::BLEReceiver.Ble.Devices.Services.Protobuf.Zwift.DeviceInformation.Parser, new[]{ "InformationId", "SubContent" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
