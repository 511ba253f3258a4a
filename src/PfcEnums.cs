using System.Text.Json;
using System.Text.Json.Serialization;
namespace PowerFCTuner; public enum PfcMapKind { BaseFuel, InjectorCorrection, InjectorAfr, Ignition, IgnitionSecondary, IgnitionTrim, Vvti, AfrBlank } public enum PfcLiveDataLayout { Unknown, Rotary, NissanSubaruHonda, ToyotaMitsubishi } public enum PfcRevIdleLayout { GenericSeven, LiftSeven, SimpleFive }
