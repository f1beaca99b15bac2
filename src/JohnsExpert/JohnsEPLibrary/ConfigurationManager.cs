/*
 * Loads an XML file and looks up Password elements directly under its root by their Key attribute,
 * returning the first match's text or the caller's default when none matches. Initialize must run
 * before PasswordForKey, because the document stays null until then.
 */
using System.Xml.Linq;

namespace JohnsEPLibrary
{
  public class ConfigurationManager
  {
    XDocument document;

    public static ConfigurationManager Instance { get; } = new ConfigurationManager();

    public void Initialize(string path)
    {
      this.document = XDocument.Load(path);
    }

    public string PasswordForKey(string key, string defaultValue)
    {
      foreach (XElement password in this.document.Root.Elements("Password"))
      {
        if ((string) password.Attribute("Key") == key)
        {
          return password.Value;
        }
      }

      return defaultValue;
    }
  }
}
