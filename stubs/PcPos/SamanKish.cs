// Stand-in for the SamanKish PC-POS library (a card terminal), for running Kiosk Bridge without one.
using PcPosStandIn;
using SSP1126.PcPos.BaseClasses;

namespace SSP1126.PcPos.BaseClasses
{
    public enum ResponseLanguage { Farsi }
    public enum AsyncType { NonAsync }

    public delegate void SSPPosResultReceivedDelegate(PosResult result);

    public class PosResult
    {
        public string? ResponseCode { get; set; }
        public string? ResponseDescription { get; set; }
        public string? RRN { get; set; }
        public string? CardNumberMask { get; set; }
        public string? PaidAmount { get; set; }
    }
}

namespace SSP1126.PcPos.Infrastructure
{
    public class PcPosFactory
    {
        public event SSPPosResultReceivedDelegate? CardSwiped;
        public event SSPPosResultReceivedDelegate? PosResultReceived;

        public bool SetLan(string ip) => Terminal.IsIp(ip);

        public void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType) { }

        // The terminal first answers the wake-up with an interim RS 04; the customer then swipes a card.
        public void PosStarterPurchaseInit()
        {
            Terminal.Later(100, () => PosResultReceived?.Invoke(new PosResult { ResponseCode = "04" }));
            Terminal.Later(200, () => CardSwiped?.Invoke(new PosResult { CardNumberMask = Terminal.MaskedCard() }));
        }

        public void PosStarterPurchase(string amount, string TraceNo, string requestID, string merchantRefNo,
            int fixedCurrency, string? terminalNo, string merchantNo, string? loyaltyId)
        {
            var code = Terminal.Code("SAMANKISH_RESPONSE_CODE", amount);
            var ok = code == "00";
            var r = new PosResult
            {
                ResponseCode = code,
                ResponseDescription = ok ? "تراکنش موفق" : $"تراکنش ناموفق (کد {code})",
                RRN = Terminal.NewRrn(),
                CardNumberMask = Terminal.MaskedCard(),
                PaidAmount = ok ? amount : null
            };
            Terminal.Later(300, () => PosResultReceived?.Invoke(r));
        }
    }
}
