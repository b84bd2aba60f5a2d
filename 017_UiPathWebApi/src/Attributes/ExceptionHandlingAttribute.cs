using System;
using System.Net;
using System.Web.Http.ExceptionHandling;
using Castle.DynamicProxy;

namespace UiPath.WebApi.Attributes
{
	/// <summary>
	/// This attribute can be used on Web API actions to handle their exceptions.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ExceptionHandlingAttribute : Attribute
	{
		public Type ExceptionType { get; private set; }

		public HttpStatusCode StatusCode { get; private set; }

		public ExceptionHandlingAttribute(Type exceptionType, HttpStatusCode statusCode)
		{
			// Any type that does not derive from Exception is rejected at construction, so
			// ExceptionType always names an exception type.
			if (!typeof(Exception).IsAssignableFrom(exceptionType))
			{
				throw new ArgumentException("exceptionType");
			}

			ExceptionType = exceptionType;
			StatusCode = statusCode;
		}
	}
}
