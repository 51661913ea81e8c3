using System;
using Zalneza.Common.Utils;
using Zalneza.Common.Persistence;
using Zalneza.Common.WebAppFramework.Transform;
using Zalneza.Common.WebAppFramework;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web.SessionState;
using System.Xml;
using System.Web;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// Default implementation of a bread crumb adapter class which is IRenderable. This implementation is using serialization of a list of,
	/// inner class, BreadCrumbs (whcih are serializable). These serialized crumbs are then stored in a cache with a given lifetime. The crumbs are then
	/// rendered by leveraging the BreadCrumbTransformer class which transform an XML document encoding the crumbs into the appopriate
	/// HTML or other output format.
	/// </summary>
	public class DefaultCrumbAdapter : IBreadCrumbAdapter, IRenderable, IDisposable
	{
		private const string CACHE_BREAD_CRUMBS_PREFIX = "crumbs-";
		private const string CACHE_BREAD_CRUMBS_SUFFIX = ".xml.cache";
		private List<BreadCrumb> Crumbs;
		private Zalneza.Common.Persistence.ICacheProvider ACacheProvider;
		private System.Web.HttpRequest Request;
		private System.Web.HttpResponse Response;
		private System.Web.SessionState.HttpSessionState Session;
		
		private string CacheName = string.Empty;

		/// <summary>
		/// Constructor
		/// </summary>
		public DefaultCrumbAdapter()
		{
			Initialize();
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~DefaultCrumbAdapter()
		{
		}

		/// <summary>
		/// This method disposes of the object releaseing its resources back to the GC pool.
		/// </summary>
		public void Dispose()
		{
			ACacheProvider = null;
		}

		/// <summary>
		/// Performs certain initializations
		/// </summary>
		private void Initialize()
		{
			try
			{
				Request = HttpContext.Current.ApplicationInstance.Request;
				Response = HttpContext.Current.ApplicationInstance.Response;
				Session = HttpContext.Current.ApplicationInstance.Session;
			}
			catch (HttpException)
			{
				// The original exception is replaced, so its details are not passed on; callers
				// see only this message.
				throw new HttpException("Problem initializing the DefaultCrumbAdapter class. Unable to access the http request and/or session object from the current http context.");
			}

			// The cache key is the prefix, the session id and the suffix, for example "crumbs-" +
			// id + ".xml.cache", so each session has its own trail.
			CacheName = string.Format("{1}{0}{2}", Session.SessionID, CACHE_BREAD_CRUMBS_PREFIX, CACHE_BREAD_CRUMBS_SUFFIX);
			// Acquire the default adapter and check for the existing list of crumbs in the cache
			ACacheProvider = CacheProviderFactory.DefaultInstance().AcquireCacheProvider(null);
			// Crumbs must be loaded here because every Add and Render call assumes the list is
			// present.
			AcquireCrumbs();
		}

		/// <summary>
		/// This method attempts to acquire the crumbs from the cache provider adapter.
		/// </summary>
		private void AcquireCrumbs()
		{
			// When the cache entry is missing or older than a week, the trail starts empty; the
			// cached list is only read while it is within the period.
			if (ACacheProvider != null && !ACacheProvider.HasExpired(CacheName, CachePeriods.WEEK_LONG_CACHE_PERIOD))
			{
				Crumbs = (List<BreadCrumb>)ACacheProvider.Read(CacheName);
				return;
			}

			Crumbs = new List<BreadCrumb>();
		}

		/// <summary>
		/// This method adds a crumb with the provided narrative and uses the http request url as the URL for the crumb.
		/// </summary>
		/// <param name="Narrative">The narrative</param>
		public void Add(string Narrative)
		{
			Add(Narrative, false);
		}
	
		/// <summary>
		/// This method adds a crumb with the provided narrative and uses the http request url as the URL for the crumb.
		/// </summary>
		/// <param name="Narrative">The narrative</param>
		/// <param name="IsRootCrumb">If true, indicates whether this crumb is the root of a series crumbs.</param>
		public void Add(string Narrative, bool IsRootCrumb)
		{
			Add(Narrative, IsRootCrumb, Request.Url.AbsoluteUri);
		}
		
		/// <summary>
		/// This method adds a crumb to the collection of crumbs for the duration of the applications session.
		/// </summary>
		/// <param name="Narrative">The narrative</param>
		/// <param name="IsRootCrumb">If true, indicates whether this crumb is the root of a series crumbs.</param>
		/// <param name="AUrl">The url of the crumb.</param>
		public void Add(string Narrative, bool IsRootCrumb, string AUrl)
		{
			BreadCrumb aCrumb = new BreadCrumb();
			aCrumb.Narrative = Narrative;
			aCrumb.IsRootCrumb = IsRootCrumb;
			// An empty or null URL falls back to the current request URL; both paths go through
			// the same sanitizing so comparisons in CrumbExists stay consistent.
			aCrumb.Url = (!string.IsNullOrEmpty(AUrl) ? WebUtilities.SanitizeURL(AUrl) : WebUtilities.SanitizeURL(Request.Url.AbsoluteUri));

			// If this crumb is to be the new root, reset the crumbs.
			if(IsRootCrumb)
			{
				// A root crumb erases the cached trail and the in-memory list, so the new trail
				// holds only this crumb.
				Discard();
				Crumbs.Clear();
			}
			else
			{
				// Check to see if there are any referring crumbs that we need to manage.
				CheckReferringCrumb();

				// Check to see if the provided crumb exists in the list of crumbs
				int idx = CrumbExists(aCrumb);
				
				// If the crumb exists, remove any of the crumbs after the index of the target crumb matched.
				if(idx >= 0)
				{
					// Revisiting a URL already in the trail cuts it back to just before that
					// crumb, and the re-added crumb takes its place at the end. For example, with
					// A, B, C, D, adding B again leaves A, B.
					Crumbs.RemoveRange(idx,Crumbs.Count-idx);
				}
			}
			
			// Add the crumb then re-add the list with the new changes to the cache.
			Crumbs.Add(aCrumb);
			// Without a cache provider the trail lives only in this instance and is lost after the
			// request.
			if (ACacheProvider != null)
			{
				ACacheProvider.Write(CacheName, Crumbs);
			}
		}

		/// <summary>
		/// This method checks to see if the provided crumb exists. If so the index of the crumb is returned. If the 
		/// crumb cannot be located a =-1 is returned.
		/// </summary>
		private int CrumbExists(BreadCrumb ACrumb)
		{
			if(Crumbs != null)
       		{
       			for(int i=0;i<Crumbs.Count;i++)
       			{
       				// Matching is by exact sanitized URL string, so the same page with different
       				// query values counts as a different crumb.
       				if(Crumbs[i].Url == ACrumb.Url)
       				{
						return i;
					}
       			}
			}
			
			return -1;
		}
		
		/// <summary>
		/// This method is called when certain crumbs are manually added, and when these crumbs are added the last crumb
		/// added may get added twice. To correct this the referring crumb must be checked. If the referring crumb is not in
		/// the same path as the last crumb added, the last crumb is deleted.
		/// </summary>
		private int CheckReferringCrumb()
		{
			// Check to see if there a referring crumb. 
			if(Crumbs != null && Request != null && Request.Form.Count <= 0 && Request.UrlReferrer != null && Crumbs.Count > 0)
			{
				BreadCrumb referringCrumb = new BreadCrumb();
				// Sanitize the URL.
				referringCrumb.Url = WebUtilities.SanitizeURL(Request.UrlReferrer.ToString());	
				
				// Clear the query path from the current crumb url and the referring crumb url
				Uri lastCrumbUri = new Uri(Crumbs[Crumbs.Count-1].Url);
				Uri referringCrumbUri = new Uri(referringCrumb.Url);
				
				// Query strings are ignored here: only scheme, host and path are compared, so a
				// referrer that differs from the last crumb in query alone keeps that crumb.
				if(lastCrumbUri.GetLeftPart(UriPartial.Path) != referringCrumbUri.GetLeftPart(UriPartial.Path))
				{
					// The last crumb is dropped when the referrer's path differs from it, so a
					// page reached from elsewhere does not leave the previous crumb behind as a
					// stale step.
					Crumbs.RemoveAt(Crumbs.Count-1);
				}
			}
			
			// The return value is always -1 and is ignored by the caller.
			return -1;
		}
		
		/// <summary>
		/// Returns the first URL of the first element of the list of crumbs maintained by this adapter.
		/// </summary>
		public string Root()
		{
			if(Crumbs == null || Crumbs.Count <= 0)
			{
				return string.Empty;
			}
			
			return Crumbs[0].Url;
		}
		
		/// <summary>
		/// This method discards the crumb cach, erasing all the stored crumbs in the cache.
		/// </summary>
		public void Discard()
		{
			if (ACacheProvider != null)
			{
				ACacheProvider.Discard(CacheName);
			}
		}

		/// <summary>
		/// Renders the bread crumbs with the default bread crumb transformer.
		/// </summary>
		public string Render()
		{
			return Render(new BreadCrumbTransformer());
		}

		/// <summary>
		/// This method is called to render the bread crumbs with the given transformer instance.
		/// </summary>
		/// <param name="ATransformer">A transform instance capable of rendering the tree.</param>
		public string Render(ITransform ATransformer)
		{
			// A null transformer renders nothing instead of throwing.
			if (ATransformer == null)
			{
				return string.Empty;
			}

			return ATransformer.Transform(ToXML());
		}

		/// <summary>
		/// This method serialized the crumbs into an XML document that can be passed into any transformer for 
		/// rendering. 
		/// </summary>
		private XmlDocument ToXML()
		{
			XmlDocument doc = new XmlDocument();
			
			// An empty trail yields a document with no root element, which the transformer
			// receives as is.
			if(Crumbs != null && Crumbs.Count > 0)
			{
				XmlNode rootNode = doc.AppendChild(doc.CreateElement("crumbs"));
				foreach(BreadCrumb crumb in Crumbs)
				{
					XmlNode crumbNode = doc.CreateElement("crumb");
					XmlAttribute crumbUrlAttribute = doc.CreateAttribute("url");
					crumbUrlAttribute.AppendChild(doc.CreateTextNode(crumb.Url));
					crumbNode.Attributes.Append(crumbUrlAttribute);
					// The narrative becomes the element text and the URL an attribute, e.g. <crumb
					// url="...">Home</crumb>.
					crumbNode.AppendChild(doc.CreateTextNode(crumb.Narrative));
					rootNode.AppendChild(crumbNode);
				}
			}
			
			return doc;
		}

		/// <summary>
		/// This inner class holds the narrative, url and root flag of a single serializable crumb.
		/// </summary>
		[Serializable]
		private class BreadCrumb
		{
			public string Narrative;
			public string Url;
			public bool IsRootCrumb;

			public BreadCrumb()
			{
			}

			/// <summary>
			/// Field names here must match those written in GetObjectData, or cached crumbs fail to
			/// load.
			/// </summary>
			public BreadCrumb(SerializationInfo Info,
				StreamingContext AContext)
			{
				Narrative = (string)Info.GetValue("Narrative", typeof(string));
				Url = (string)Info.GetValue("Url", typeof(string));
				IsRootCrumb = (bool)Info.GetValue("IsRootCrumb", typeof(bool));
			}

			public void GetObjectData(System.Runtime.Serialization.SerializationInfo Info,
				System.Runtime.Serialization.StreamingContext AContext)
			{
				Info.AddValue("Narrative", Narrative, typeof(string));
				Info.AddValue("Url", Url, typeof(string));
				Info.AddValue("IsRootCrumb", IsRootCrumb, typeof(bool));
			}
		}
	}
}
