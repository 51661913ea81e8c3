/*
 * Loads and compiles one XSL stylesheet per instance and applies it to XML documents, returning
 * the output as a string. The constructor splits the given name into a file name and an optional
 * directory. It keeps the directory only if the full path names an existing file, and otherwise
 * falls back to the templates.path.default setting. Initialize then compiles the file and creates
 * the argument list, throwing if either step fails, so a constructed instance always has both.
 * Subclass constructors add their parameters after this, and those parameters apply to every later
 * Transform call.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Configuration;

//////////////////////////////////////////////////////////////////////////////
namespace Zalneza.Common.WebAppFramework.Transform
	{
	//////////////////////////////////////////////////////////////////////////
	public abstract class XSLTransformerTemplate : ITransform
		{
		//////////////////////////////////////////////////////////////////////
		// Private field declarations.

		private string TemplateName;
		/// <summary>
		/// Ends with a directory separator when taken from the template name; the configured
		/// default is used as written, and Path.Combine accepts either form.
		/// </summary>
		private string TemplatePath;
		private XslCompiledTransform ATransform;
		private XsltArgumentList Parameters;

		//////////////////////////////////////////////////////////////////////
		// Construction and Disposal methods. 

		public XSLTransformerTemplate(string ATemplateName)
			{
			this.TemplateName = !string.IsNullOrEmpty(ATemplateName) ? Path.GetFileName(ATemplateName) : string.Empty;

			try
				{
				// For "C:\t\list.xsl" this yields "C:\t\" while that file exists; a bare
				// "list.xsl" has no directory and is looked up in the configured default folder.
				this.TemplatePath = !string.IsNullOrEmpty(ATemplateName) && !string.IsNullOrEmpty(Path.GetDirectoryName(ATemplateName)) ? string.Format("{0}{1}", Path.GetDirectoryName(ATemplateName), Path.DirectorySeparatorChar) : string.Empty;
				if (!string.IsNullOrEmpty(this.TemplatePath))
					if (!File.Exists(ATemplateName))
						{
						this.TemplatePath = string.Empty;
						}
				}
			catch (Exception)
				{
				this.TemplatePath = string.Empty;
				}

			Initialize();
			}

		~XSLTransformerTemplate()
			{
			}

		/// <summary>
		/// Only the compiled stylesheet is dropped; parameters can still be added or removed, and
		/// Transform then returns an empty string.
		/// </summary>
		public virtual void Dispose()
			{
			this.ATransform = null;
			}

		//////////////////////////////////////////////////////////////////////
		// Protected and Private member methods.

		private void Initialize()
			{
			try
				{
				// A missing appSettings key yields null here, which is reported as the configuration
				// error below.
				this.TemplatePath = string.IsNullOrEmpty(this.TemplatePath) ? ConfigurationManager.AppSettings["templates.path.default"] : this.TemplatePath;
				if (this.TemplatePath == null)
					throw new ConfigurationErrorsException();
				}
			catch (Exception)
				{
				throw new Exception("Template path configuration not found. Ensure you have templates.path.default defined in your web.config file.");
				}

			// An empty template name makes this test the folder itself, which File.Exists reports
			// as false, so construction throws.
			if (File.Exists(Path.Combine(this.TemplatePath, this.TemplateName)))
				{
				this.ATransform = new XslCompiledTransform();
				this.Parameters = new XsltArgumentList();

				try
					{
					this.ATransform.Load(Path.Combine(this.TemplatePath, this.TemplateName));
					}
				catch (XsltException excXslt)
					{
					// Only the line, position and message of the original error are kept; it is
					// not attached as the inner exception.
					throw new XsltException(string.Format("Problem loading XSL template document a line number {0} and position {1}: {2}", excXslt.LineNumber, excXslt.LinePosition, excXslt.Message));
					}
				catch (Exception exc)
					{
					throw new ArgumentException(string.Format("Problem loading XSL template document {0}. Ensure that the file exists and is valid. {1}", Path.Combine(this.TemplatePath, this.TemplateName), exc.Message));
					}
				}
			else
				{
				throw new ArgumentException(string.Format("XSL template file with name {0} was not found in {1}.", this.TemplateName, this.TemplatePath));
				}
			}

		//////////////////////////////////////////////////////////////////////
		// Public member methods.

		public virtual string Transform(XmlDocument AnXmlDomDocument)
			{
			StringBuilder results = new StringBuilder();
			// The compiled template is kept until Dispose, so the same instance transforms again.
			if (this.ATransform != null && this.Parameters != null)
				{
				if (AnXmlDomDocument != null)
					{
					// Closing the StringWriter leaves the StringBuilder content intact, so results
					// is still read after the finally block.
					TextWriter writer = new StringWriter(results);
					try
						{
						this.ATransform.Transform(AnXmlDomDocument, this.Parameters, writer);
						writer.Flush();
						}
					finally
						{
						writer.Close();
						}
					}
				else
					{
					// A null document throws while the template is loaded. After Dispose, null returns
					// an empty string.
					throw new ArgumentException("Supplied XML document is null.");
					}
				}

			return (results.ToString());
			}

		public virtual void AddParam(string ParamName, object ParamValue)
			{
			// An empty namespace URI matches a stylesheet parameter whose name has no namespace
			// prefix.
			this.AddParam(ParamName, ParamValue, string.Empty);
			}

		public virtual void AddParam(string ParamName, object ParamValue, string Namespace)
			{
			if (this.Parameters != null)
				{
				// XsltArgumentList refuses a second parameter with the same name and namespace, so
				// changing a value needs DiscardParam first.
				this.Parameters.AddParam(ParamName, Namespace, ParamValue);
				}
			}

		public virtual void DiscardParam(string ParamName)
			{
			this.DiscardParam(ParamName, string.Empty);
			}

		public virtual void DiscardParam(string ParamName, string Namespace)
			{
			if (this.Parameters != null)
				{
				// Removing a parameter that was never added has no effect.
				this.Parameters.RemoveParam(ParamName, Namespace);
				}
			}

		/// <summary>
		/// Subclasses override this to mark their output as security based, as
		/// AdminContentTransformer does.
		/// </summary>
		public virtual bool IsSecurityBased()
			{
			return(false);
			}

		//////////////////////////////////////////////////////////////////////
		}
	//////////////////////////////////////////////////////////////////////////
	}
