namespace WelraVex.VCS
{
    /// <summary>The name and e-mail commits are made with; saved in the connection.</summary>
    public class Author
    {
        public enum AuthorSource_Type
        {
            /// <summary>Entered by the user (or taken from the git configuration).</summary>
            Manual,
            /// <summary>Looked up from the host after an OAuth sign-in.</summary>
            Auto_OAuth,
        }

        public string Name { get; set; }

        public string Email { get; set; }

        public AuthorSource_Type Source { get; set; }

        /// <summary>Whether both name and e-mail are filled in.</summary>
        public bool IsValid() => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Email);
    }
}
