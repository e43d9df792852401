namespace CommonLib.Helper
{
    /// <summary>
    /// One entry of a description enum: its value, its translated text and an optional relation
    /// ("r_type_number" references of items it shows).
    /// </summary>
    public class EnumNumberText
    {
        public EnumNumberText(int number, string text, string relation)
        {
            Number = number;
            Text = text;
            Relation = relation;
        }

        public int Number { get; }
        public string Text { get; }
        public string Relation { get; }

        public override string ToString()
        {
            return Text;
        }
    }
}
