/*
 * Pairs a project's schema version with its provisioned version, as built by
 * Database.GetProjectVersionInfo, and gives the pair value equality. Serialize writes the pair
 * through a caller's serializer and emits the version namespace as the default XML namespace when
 * the serializer is XML-based. Sanitize rewrites an existing file in place so that a namespace
 * attribute ending in projectversioninfo becomes the namespace declared by XmlRoot.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using DorneBex.Core.Serialization;
using DorneBex.Data.Schema;

namespace DorneBex.Data
{
    [Serializable]
    [XmlRoot(ElementName = "ProjectVersionInfo", Namespace = VersionSchemaNamespace, IsNullable = false)]
    public class ProjectVersionInfo
    {
        public SchemaVersion ProjectVersion { get; set; }
        public SchemaVersion ProvisionedVersion { get; set; }

        /// <summary>
        /// Static object.Equals handles nulls on either side before calling the override, so two
        /// null operands compare equal.
        /// </summary>
        public static bool operator ==(ProjectVersionInfo left, ProjectVersionInfo right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ProjectVersionInfo left, ProjectVersionInfo right)
        {
            return !Equals(left, right);
        }

        public static void Sanitize(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            // The whole file is read and its reader closed before any write, because the same path
            // is reopened below to overwrite it.
            string text;
            using (var reader = new StreamReader(filePath))
            {
                text = reader.ReadToEnd();
            }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // The .* is greedy but stops at line ends, so on one line the match runs from the
            // first xmlns=" to the last projectversioninfo"; the match ignores case.
            string saniText = Regex.Replace(text, _rootNsRegex, "xmlns=\"" + VersionSchemaNamespace + "\"", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // The file is rewritten only when something changed, leaving files that already match
            // untouched.
            if (saniText != text)
            {
                using (var writer = new StreamWriter(filePath, append: false))
                {
                    writer.Write(saniText);
                }
            }
        }

        /// <summary>
        /// Checks the two object for equality
        /// </summary>
        /// <param name="obj">First object</param>
        /// <returns>True when both objects are equal</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type comparison makes a subclass instance unequal to a base instance with the
            // same versions.
            if (obj.GetType() != typeof(ProjectVersionInfo))
            {
                return false;
            }

            return this.Equals((ProjectVersionInfo)obj);
        }

        /// <summary>
        /// Checks the two object for equality
        /// </summary>
        /// <param name="other">Second object</param>
        /// <returns>True when both objects are equal</returns>
        public bool Equals(ProjectVersionInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Static object.Equals lets either version be null; two nulls match.
            return Equals(other.ProjectVersion, this.ProjectVersion) && Equals(other.ProvisionedVersion, this.ProvisionedVersion);
        }

        public override int GetHashCode()
        {
            // Null versions count as 0, so an instance with both versions null hashes to 0.
            return ((this.ProjectVersion != null ? this.ProjectVersion.GetHashCode() : 0) * 397) ^ (this.ProvisionedVersion != null ? this.ProvisionedVersion.GetHashCode() : 0);
        }

        /// <summary>
        /// Serializes the object
        /// </summary>
        /// <param name="serializer">The serializer to use for serialization</param>
        /// <param name="filePath">The path to the file we're serializing w/e to/from.</param>
        public void Serialize(ISerializer<ProjectVersionInfo> serializer, string filePath)
        {
            if (ReferenceEquals(serializer, null))
            {
                throw new ArgumentNullException(nameof(serializer));
            }

            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (serializer is IXmlSerializer<ProjectVersionInfo> xmlSerializer)
            {
                var ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the version namespace writes it as a plain xmlns
                // attribute, the same form that Sanitize produces.
                ns.Add(string.Empty, VersionSchemaNamespace);
                xmlSerializer.Serialize(filePath, this, ns);
                return;
            }

            serializer.Serialize(filePath, this);
        }

        private const string VersionSchemaNamespace = "http://www.schemas.example/schema/projectversioninfo";
        private static string _rootNsRegex = "xmlns=\".*projectversioninfo\"";
    }
}
