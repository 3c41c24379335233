namespace LanmeLio.Kit
{
    /// <summary>One label and value row of a card, e.g. "Voltage" and "11.4 V".</summary>
    internal sealed class KvRow
    {
        public KvRow(string label, string value, Tone tone = Tone.Neutral)
        {
            Label = label;
            Value = value;
            Tone = tone;
        }

        public string Label { get; private set; }
        public string Value { get; private set; }
        public Tone Tone { get; private set; }
    }
}
