/*
 * Data-contract wrapper that carries one serialized status field from an API response.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Cryptography;

using Utility;

namespace QuaroNix
{
	[DataContract]
	public class M2KAPIResult
	{
		[DataMember]
		public M2KAPIStatus status;
	}
}
