namespace BrabeVik
{
    /// <summary>
    /// A status message shown on the dialog. By default it is red (an error or a problem).
    /// Use <see cref="Tip"/> (or <see cref="Level.Tip"/>) for an orange message, preferring an
    /// actionable one, e.g. ZWarning.Tip("Type the mullion width to add mullions").
    /// An implicit conversion from string keeps the existing call sites working.
    /// </summary>
    public readonly struct ZWarning
    {
        public enum Level { Error = 0, Tip = 1 }

        public string Text { get; }
        public Level Severity { get; }

        public ZWarning(string text, Level severity = Level.Error) { Text = text; Severity = severity; }

        public static ZWarning Tip(string text) => new(text, Level.Tip);

        /// <summary>
        /// A plain string always becomes an Error-level warning.
        /// </summary>
        public static implicit operator ZWarning(string text) => new(text);

        /// <summary>
        /// Converting to string drops Severity.
        /// </summary>
        public static implicit operator string(ZWarning w) => w.Text;

        public override string ToString() => Text;

        /// <summary>
        /// Equality compares Text only, so a Tip and an Error with the same text are equal. The
        /// hash follows the same rule.
        /// </summary>
        public override bool Equals(object obj) => obj is ZWarning o && o.Text == Text;

        public override int GetHashCode() => Text.GetHashCode();
    }
}
