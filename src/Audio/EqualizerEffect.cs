namespace Renrilin.Audio
{
    /// <summary>
    /// (Shell: the equalizer work fills it in.)
    /// </summary>
    class EqualizerEffect
    {
        public class Factor { public float Value; public float Maximum = 2; }
        public float SampleRate;
        public Factor LoDriveFactor = new Factor(), MedDriveFactor = new Factor(), HiDriveFactor = new Factor();
        public Factor LoGainFactor = new Factor(), MedGainFactor = new Factor(), HiGainFactor = new Factor();
        public void OnFactorChanges() { }
        public void Sample(ref float left, ref float right) { }
    }
}
