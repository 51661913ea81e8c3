/*
 * Hands out one lazily created shared factory whose AcquireMessageQueue builds a new
 * MessageQueueAdapter around the caller's connection on each call. The Type argument does not
 * affect which class is returned.
 */
using System;
using System.Data;

using Zalneza;
using Zalneza.Common.Utils;

namespace Zalneza.Common.WebAppFramework.Mail
{
	public sealed class MessageQueueFactory
	{
		private static MessageQueueFactory Instance;

		private MessageQueueFactory()
		{
		}

		public static MessageQueueFactory DefaultInstance()
		{
			if (Instance == null)
			{
				Instance = new MessageQueueFactory();
			}

			return(Instance);
		}

		public IQueueMessages AcquireMessageQueue(string Type, IDbConnection ADataView)
		{
			IQueueMessages mailAdapter = null;

			Type = !string.IsNullOrEmpty(Type) ? Type : string.Empty;

			Type.ToLower();

			mailAdapter = new MessageQueueAdapter(ADataView);

			if (mailAdapter == null)
				{
				throw new ArgumentException(string.Format("{0} could not locate an interface based on the type ({1}) specified.", this.GetType().Name, Type), Type);
				}

			return(mailAdapter);
		}
	}
}
