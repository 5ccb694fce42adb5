using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Content
{
	/// <summary>
	/// Record equality compares Downloads by list reference, not by its items, so two products with
	/// equal fields but separate download lists are unequal.
	/// </summary>
	public record HelpProduct(
		int Id,
		string GoodsName,
		string GoodsBrief,
		string GoodsSummary,
		string CoverUrl,
		string CategoryName,
		int? CatId,
		string Slug,
		int? SortOrder,
		string GroupName,
		int DownloadCount,
		IReadOnlyList<HelpProductDownload> Downloads);

	public record HelpProductDownload(
		int DownloadId,
		string Title,
		string Brief,
		string FileUrl,
		string CategoryName,
		int? CatId);

	/// <summary>
	/// ReleaseTime is kept as a string, so no date parsing or validation happens here.
	/// </summary>
	public record HelpDownload(
		int Id,
		string Title,
		string Brief,
		string FileUrl,
		string CategoryName,
		int? CatId,
		string ReleaseTime);

	public class HelpCentreException : Exception
	{
		/// <summary>
		/// The status code is fixed at construction and can only be read afterwards.
		/// </summary>
		public HelpCentreException(int statusCode, string message) : base(message)
		{
			StatusCode = statusCode;
		}

		public int StatusCode { get; }
	}
}
