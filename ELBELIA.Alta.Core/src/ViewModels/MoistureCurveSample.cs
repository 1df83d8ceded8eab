/*
 * Holds one sample's readings as display strings ready for a table. Each setter formats a number
 * with fixed precision: three decimals for weights, chamber volume, offset and voltage, and one
 * decimal for the moisture, temperature and test-weight values. ConstituentData carries any
 * further named values as text.
 */
using System.ComponentModel;

namespace ELBELIA.Alta.ViewModels;

[Localizable(false)]
public class MoistureCurveSample
{
   public string ChamberWeight { get; set; }
   public string CompensatedChamberVolume { get; set; }
   public string EMMoisture { get; set; }
   public string Moisture { get; set; }
   public string MoistureRef { get; set; }
   public string Offset { get; set; }
   public string Sample { get; set; }
   public string Temperature { get; set; }
   public string TestWeight { get; set; }
   public string TestWeightRef { get; set; }
   public string Voltage { get; set; }
   public string Weight { get; set; }

   /// <summary>
   /// Starts empty, so callers can add entries without a null check.
   /// </summary>
   public Dictionary<string, string> ConstituentData { get; set; } = new();

   public void SetChamberWeight(double chamberWeight)
   {
      // "N" formatting uses the current culture and inserts group separators, e.g. 1234.5 becomes
      // "1,234.500" under en-US.
      ChamberWeight = chamberWeight.ToString("N3");
   }
   public void SetCompensatedChamberVolume(double compensatedChamberVolume)
   {
      CompensatedChamberVolume = compensatedChamberVolume.ToString("N3");
   }
   public void SetEMMoisture(double emMoisture)
   {
      EMMoisture = emMoisture.ToString("N1");
   }
   public void SetMoisture(double moisture)
   {
      Moisture = moisture.ToString("N1");
   }
   public void SetMoistureRef(double moistureRef)
   {
      MoistureRef = moistureRef.ToString("N1");
   }
   public void SetOffset(double offset)
   {
      Offset = offset.ToString("N3");
   }
   public void SetSampleNumber(int sample)
   {
      // Default integer formatting adds no group separators, e.g. 1234 stays "1234".
      Sample = sample.ToString();
   }
   public void SetTemperature(double temperature)
   {
      Temperature = temperature.ToString("N1");
   }
   public void SetTestWeight(double testWeight)
   {
      TestWeight = testWeight.ToString("N1");
   }
   public void SetTestWeightRef(double testWeightRef)
   {
      TestWeightRef = testWeightRef.ToString("N1");
   }
   public void SetVoltage(double voltage)
   {
      Voltage = voltage.ToString("N3");
   }
   public void SetWeight(double weight)
   {
      Weight = weight.ToString("N3");
   }
}
