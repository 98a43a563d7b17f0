using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Navigation;
using System.Xml;
using System.Windows.Data;

namespace WpfApplication
{
	public partial class WPFAboutBox : Window
	{
		#region Constants 

		// Names of properties of ApplicationInformation
		private const string propertyNameTitle = "Title";
		private const string propertyNameDescription = "Description";
		private const string propertyNameProduct = "Product";
		private const string propertyNameCopyright = "Copyright";
		private const string propertyNameCompany = "Company";

		// XPathes to nodes and attributes to extract assembly version and descriptions
		// xPath to root node
		private const string xPathRoot = "ApplicationInfo/";

		// xPath to the node that contains the Title text by default using assembly info
		private const string xPathTitle = "ApplicationInfo/Title";
		// xPath to the node that contains the Version number by default using assembly info
		private const string xPathVersion = "ApplicationInfo/Version";
		// xPath to the node that contains the application Description by default using assembly info
		private const string xPathDescription = "ApplicationInfo/Description";
		// xPath to the node that contains the Product name by default using assembly info
		private const string xPathProduct = "ApplicationInfo/Product";
		// xPath to the node that contains the Copyright text by default using assembly info
		private const string xPathCopyright = "ApplicationInfo/Copyright";
		// xPath to the node that contains the company info by default using assembly info
		private const string xPathCompany = "ApplicationInfo/Company";

		// xpath to the node that contains the link text
		private const string xPathLink = "ApplicationInfo/Link";
		// xPath to the attribute that contains the Uri of the link
		private const string xPathLinkUri = "ApplicationInfo/Link/@Uri";

		#endregion

		// XmlDocument that represnts the embedded xml resource file
		// ApplicationInfo.xml
		private XmlDocument xmlDoc;

		/// <summary>
		/// Protected so callers use the constructor that takes an owner.
		/// </summary>
		protected WPFAboutBox()
		{
			InitializeComponent();
		}

		public WPFAboutBox(Window parent)
			: this()
		{
			// CenterOwner in the XAML positions the box relative to this owner.
			this.Owner = parent;
		}

		/// <summary>
		/// when user clicks on item in the about box, the default browser is activated and the
		/// site is navigated to.
		/// </summary>
		private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Only non-empty URIs are opened; otherwise the event is left unhandled.
			if (e.Uri != null && !string.IsNullOrEmpty(e.Uri.OriginalString))
			{
				System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
				e.Handled = true;
			}
		}

		#region Assembly Attribute Accessors

		public string ProductTitle
		{
			get
			{
				// get the Assembly title and use the result if its not empty otherwise try custom resource attribute
				string title = CalculatePropertyValue<AssemblyTitleAttribute>(propertyNameTitle, xPathTitle);

				// if title still empty then use the executing file name
				if (string.IsNullOrEmpty(title))
				{
					title = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
				}

				return title;
			}
		}

		#region Version

		public string Version
		{
			get
			{
				string assemblyVersion = string.Empty;
				Version version = Assembly.GetExecutingAssembly().GetName().Version;
				if (version != null)
				{
					assemblyVersion = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision.ToString("D4"));
				}
				else
				{
					// nothing in the assembly lets try the resource attribute
					assemblyVersion = GetLogicalResourceString(xPathVersion);
				}
				return assemblyVersion;
			}
		}
		#endregion

		/// <summary>
		/// Determine the description
		/// </summary>
		public string Description
		{
			get
			{
				string description = CalculatePropertyValue<AssemblyDescriptionAttribute>(propertyNameDescription, xPathDescription);

				// The notice is always appended, so an empty description still yields text that
				// starts with two line breaks.
				description += "\n\nThis software uses the following open source library:" +
				"\nExtended WPF Toolkit™ Community Edition. For licensing details:" +
				"\nhttp://wpftoolkit.codeplex.com/license";
				return description;
			}
		}

		/// <summary>
		/// Determine the Product name
		/// </summary>
		public string Product
		{
			get
			{
				return CalculatePropertyValue<AssemblyProductAttribute>(propertyNameProduct, xPathProduct);
			}
		}

		/// <summary>
		/// Determine the Copyright text
		/// </summary>
		public string Copyright
		{
			get
			{
				return CalculatePropertyValue<AssemblyCopyrightAttribute>(propertyNameCopyright, xPathCopyright);
			}
		}

		/// <summary>
		/// Determine the company name
		/// </summary>
		public string Company
		{
			get
			{
				return CalculatePropertyValue<AssemblyCompanyAttribute>(propertyNameCompany, xPathCompany);
			}
		}

		/// <summary>
		/// get the link text for the product
		/// </summary>
		public string LinkText
		{
			get
			{
				// The ApplicationInfo element declared in the XAML is empty, so this and the other
				// resource lookups return an empty string.
				return GetLogicalResourceString(xPathLink);
			}
		}

		/// <summary>
		/// get the link Uri for the product
		/// </summary>
		public string LinkUri
		{
			get
			{
				return GetLogicalResourceString(xPathLinkUri);
			}
		}

		#endregion

		/// <summary>
		/// Private method that taken an attribute that is a string property and an xpath to a node and attribute in the embedded xml
		/// app info resource file will return a single string result and if all else fails an empty string
		/// </summary>
		/// <typeparam name="T">Type of Attribute that you want to retrieve</typeparam>
		/// <param name="propertyName">The name of the property on the Attribute that represents a string value you are retrieving</param>
		/// <param name="xpathQuery">The xpath query to the node or node/attribute of the embedded xml ApplicationInfo.xml resource file</param>
		/// <returns>either the string value of the assembly attribute, the string value of the embedded resource node or empty string</returns>
		private string CalculatePropertyValue<T>(string propertyName, string xpathQuery)
		{
			string val = string.Empty;
			// Inherited attributes are excluded, and only the first attribute found is read.
			object[] attribs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
			if (attribs.Length > 0)
			{
				T titleAtt = (T)attribs[0];
				PropertyInfo pi = titleAtt.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
				if (pi != null)
				{
					// the property exists, get its value cast it to a string and if not empty then use it
					val = pi.GetValue(attribs[0], null) as string;
				}
			}

			// at this point if null or empty the title is derived from the embedded values resource file
			if (val == string.Empty)
			{
				val = GetLogicalResourceString(xpathQuery);
			}
			return val;
		}

		#region Pseudo local "Resource" lookup methods

		/// <summary>
		/// The XmlDocument representing the xml app info resource 
		/// </summary>
		protected virtual XmlDocument ResourceXmlDocument
		{
			get
			{
				// mini cache
				if (xmlDoc == null)
				{
					// A missing provider leaves xmlDoc null, so the lookup is retried on the next
					// access; only a found document is cached.
					XmlDataProvider xdp = this.TryFindResource("aboutProvider") as XmlDataProvider;
					if (xdp != null)
					{
						this.xmlDoc = xdp.Document;
					}
				}
				return this.xmlDoc;
			}
		}

		/// <summary>
		/// Given an xPath to an embedded resource node or node attribut returns its 
		/// string value or String.Empty if not exists
		/// </summary>
		/// <param name="xpathQuery">xPath to a node or node/attribute in the embedded xml resource that contains the ApplicationInfo data</param>
		/// <returns>the string value of a node or node/attribute</returns>
		protected virtual string GetLogicalResourceString(string xpathQuery)
		{
			string val = string.Empty;

			XmlDocument source = this.ResourceXmlDocument;
			if (source != null)
			{
				// The paths start at the document root, and only the first matching node is used.
				XmlNode node = source.SelectSingleNode(xpathQuery);
				if (node != null)
				{
					// An attribute path such as Link/@Uri yields the attribute value; an element
					// yields InnerText, which joins the text of all its descendants.
					if (node is XmlAttribute)
					{
						val = node.Value;
					}
					else // when its not an attribute its a node with inner text which could also have xml
					{
						val = node.InnerText;
					}
				}
			}
			return val;
		}

		#endregion

	}
}
