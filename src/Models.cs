/*
 * Plain data records for payments, activation, browser detection, mock mode, printer tests and
 * voice calls, with no behaviour of their own.
 */
using System.Collections.Generic;

namespace Kiosk.Bridge
{
	/// <summary>
	/// Record equality compares Meta by reference, so two requests with equal dictionary contents
	/// are still unequal.
	/// </summary>
	public record PayRequest(long Amount, string OrderId, Dictionary<string, object> Meta);
	/// <summary>
	/// Unlike the positional records, this one uses settable properties; OrderId and PspName start
	/// as empty strings, not null.
	/// </summary>
	public record PayResult
	{
		public string OrderId { get; set; } = "";
		public long Amount { get; set; }
		public bool Approved { get; set; }
		public string? Rrn { get; set; }
		public string? Stan { get; set; }
		public string? CardMasked { get; set; }
		public string PspName { get; set; } = "";
		public string? RsCode { get; set; }
		public string? ErrorCode { get; set; }
		public string? ErrorMessage { get; set; }
		public object? Payload { get; set; }
	}

	public record ActivateRequest(string ActivationCode, string DeviceId);
	public record BrowserDetectResult(string Browser, string Path, bool Exists);
	public record MockRequest(bool MockMode, bool MockResult);
	public record PrinterTestRequest(string PrinterName);
	public record VoiceCallRequest(int Number, string Prefix, string PhraseTemplate, string Language, string StoreId);
	public record VoicePackDownloadRequest(string Language, string PackId);
}
