/*
 * Renders the hidden data feeds of a template document by delegating to one transformer per
 * matching activity node and concatenating their output. The constructor opens one database
 * connection from DbConnectionFactory and hands it to every feed transformer the supplied factory
 * creates. Each Transform call disposes the previous batch, builds a new one from the document and
 * runs each member against that same document. Dispose closes the connection and disposes the
 * current batch, while the finalizer only closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;

using Zalneza.Common.Database;

namespace Zalneza.Common.WebAppFramework.Transform
{
	public class ContextFeedTransformer : ITransform
	{
		private IDbConnection ADataView;
		private ITransformContextFeeds AFeedFactory;
		private List<ITransform> Transformers;

		public ContextFeedTransformer(ITransformContextFeeds AFeedFactory)
		{
			this.AFeedFactory = AFeedFactory;
			Initialize();
		}

		~ContextFeedTransformer()
		{
			CloseDataView();
		}

		public void Dispose()
		{
			CloseDataView();
			if (Transformers != null && Transformers.Count > 0)
			{
				foreach (ITransform transformer in Transformers)
				{
					transformer.Dispose();
				}
				Transformers.Clear();
				Transformers = null;
			}
		}

		private void Initialize()
		{
			OpenDataView();
		}

		private void OpenDataView()
		{
			if (ADataView == null)
			{
				ADataView = DbConnectionFactory.DefaultInstance().AcquireDbConnection();
			}
		}

		private void CloseDataView()
		{
			if (ADataView != null)
			{
				ADataView.Dispose();
				ADataView = null;
			}
		}

		public void AddParam(string ParamName, object ParamValue)
		{
		}

		public void AddParam(string ParamName, object ParamValue, string Namespace)
		{
		}

		public void DiscardParam(string ParamName)
		{
		}

		public void DiscardParam(string ParamName, string Namespace)
		{
		}

		public bool IsSecurityBased()
		{
			return (false);
		}

		public string Transform(XmlDocument AnXmlDomDocument)
		{
			StringBuilder results = new StringBuilder();

			if (AnXmlDomDocument != null && AFeedFactory != null)
			{
				// Each call disposes the list from any previous call before replacing it.
				if (Transformers != null)
					foreach (ITransform transformer in Transformers) transformer.Dispose();
				Transformers = AcquireFeedTransformers(AnXmlDomDocument);
				if (Transformers != null && Transformers.Count > 0)
				{
					foreach (ITransform transformer in Transformers)
					{
						// Outputs are appended in the document order of the activity nodes.
						results.Append(transformer.Transform(AnXmlDomDocument));
					}
				}
			}

			return(results.ToString());
		}

		private List<ITransform> AcquireFeedTransformers(XmlDocument AnXmlDomDocument)
		{
			List<ITransform> transformers = null;

			if (AnXmlDomDocument != null && AFeedFactory != null)
			{
				transformers = new List<ITransform>();

				// Selects list or feed activities marked not viewable and permissible. An activity
				// with no data-type attribute also fails the != '' test, since a comparison with
				// an empty node-set is false.
				XmlNodeList activityNodes = AnXmlDomDocument.SelectNodes("/template/activities/activity[((@type = 'list') or (@type = 'feed')) and @viewable = 'false' and @data-type != '' and @permissible = 'true']");
				if (activityNodes != null)
				{
					ITransform transformer = null;
					foreach (XmlNode node in activityNodes)
					{
						try
						{
							// A node without a key attribute, or a factory call that throws,
							// leaves that activity out instead of failing the whole transform.
							transformer = AFeedFactory.AcquireContextFeedTransformer(node.Attributes["key"].Value, this.ADataView);
						}
						catch (Exception)
						{
							transformer = null;
						}

						if (transformer != null)
						{
							transformers.Add(transformer);
						}
					}
				}
			}

			return(transformers);
		}
	}
}
