using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace WelraVex.Licensing.RSA
{
    /// <summary>
    /// The content of a WelraVex licence keyfile (*.vkf): an XML &lt;License&gt; element whose fields are signed
    /// with the vendor's RSA key. The signature (&lt;Signature&gt;, base64, RSA PKCS#1 v1.5 over SHA-256) covers
    /// <see cref="SignedData"/>: the fields in the order below, UTF-8, one per line.
    /// </summary>
    internal class KeyFile
    {
        internal enum LicenseType
        {
            Trial,
            Professional,
            Team,
            Business,
            Enterprise
        }

        private static readonly string[] SignedFields =
            { "Reference", "Type", "Quantity", "LicenseDate", "EndDate", "SupportEndDate", "Subscription", "Name", "Email", "Company" };

        public string Reference { get; private set; } = "";
        public LicenseType License { get; private set; }
        public string Quantity { get; private set; } = "1";
        public DateTimeOffset LicenseDate { get; private set; }
        public DateTimeOffset? EndDate { get; private set; }
        public DateTimeOffset? SupportEndDate { get; private set; }
        public string Name { get; private set; } = "";
        public string? Email { get; private set; }
        public string? Company { get; private set; }

        private bool _subscription;

        /// <summary>The bytes the vendor signed.</summary>
        public byte[] SignedData { get; private set; } = Array.Empty<byte>();

        /// <summary>The vendor's signature over <see cref="SignedData"/>.</summary>
        public byte[] Signature { get; private set; } = Array.Empty<byte>();

        public bool IsSubscription() => _subscription;

        /// <summary>Reads a keyfile. Throws FormatException (or an XML/IO exception) when the file isn't a keyfile.</summary>
        public static KeyFile Read(string path)
        {
            var root = XDocument.Load(path).Root;
            if (root?.Name.LocalName != "License")
                throw new FormatException("Not a WelraVex license key: the root element is not <License>.");

            string? Field(string name) => root.Element(name)?.Value.Trim();
            string Required(string name) => string.IsNullOrEmpty(Field(name)) ? throw new FormatException("License key field missing: " + name) : Field(name)!;
            DateTimeOffset? Date(string name) => string.IsNullOrEmpty(Field(name)) ? null
                : DateTimeOffset.Parse(Field(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

            var signed = new StringBuilder();
            foreach (var name in SignedFields)
                signed.Append(Field(name) ?? "").Append('\n');

            return new KeyFile
            {
                Reference = Required("Reference"),
                License = (LicenseType)Enum.Parse(typeof(LicenseType), Required("Type"), ignoreCase: true),
                Quantity = Field("Quantity") is { Length: > 0 } q ? q : "1",
                LicenseDate = Date("LicenseDate") ?? throw new FormatException("License key field missing: LicenseDate"),
                EndDate = Date("EndDate"),
                SupportEndDate = Date("SupportEndDate"),
                _subscription = string.Equals(Field("Subscription"), "true", StringComparison.OrdinalIgnoreCase),
                Name = Field("Name") ?? "",
                Email = Field("Email"),
                Company = Field("Company"),
                SignedData = Encoding.UTF8.GetBytes(signed.ToString()),
                Signature = Convert.FromBase64String(Required("Signature")),
            };
        }
    }
}
