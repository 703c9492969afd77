namespace WelraVex.Utils
{
    /// <summary>
    /// A static data script found in the repository: the table it fills and the script's text.
    /// </summary>
    internal sealed class StaticDataScript
    {
        public StaticDataScript(string schema, string name, string contents)
        {
            Schema = schema;
            Name = name;
            Contents = contents;
        }

        public string Schema { get; }
        public string Name { get; }
        public string Contents { get; }
    }
}
