using System;
using System.Net.Http;
using GalsavanData.Vidal;
using ValbeRia.Entities;

namespace GalsavanData.OrderServer
{
    /// <summary>
    /// Client of the vendor's order server, which passes orders, cancellations and offer requests
    /// on as mails and lists the promo codes.
    /// </summary>
    public static class OrderServerClient
    {
        private static JsonHttp _Http;
        private static string _ServerUrl;

        /// <summary>Address of the order server.</summary>
        public static string ServerUrl
        {
            get => _ServerUrl;
            set { _ServerUrl = value; _Http = null; }
        }

        private static JsonHttp Http => _Http ??= new JsonHttp(ServerUrl);

        /// <summary>Sends a mail made by one of the templates; mailInfo is what the template gave back for it. False when it did not go out.</summary>
        public static bool MailTemplate(string subject, string body, string mailInfo = null)
            => Http.TrySend(HttpMethod.Post, "mail", new { Subject = subject, Body = body, MailInfo = mailInfo });

        /// <summary>Tells the server an order waits for review, so it can inform the customer.</summary>
        public static bool OrderInfo(string firstName, string lastName, string email)
            => Http.TrySend(HttpMethod.Post, "orderinfo", new { FirstName = firstName, LastName = lastName, Email = email });

        public static bool RequestOffer(string typeOfOrder, string address, string name, string phone, string email, string message)
            => Http.TrySend(HttpMethod.Post, "offer", new { TypeOfOrder = typeOfOrder, Address = address, Name = name, Phone = phone, Email = email, Message = message });

        /// <summary>All promo codes the server knows. Failures raise RestException.</summary>
        public static PromoCode[] GetPromoCodes() => Http.Get<PromoCode[]>("promocodes") ?? Array.Empty<PromoCode>();
    }

    public class PromoCode : Entity
    {
        private string _Code;
        private DateTime _ValidFrom;
        private DateTime _ValidTo;
        private bool _InstantAccess;

        public string Code { get => _Code; set => Set(ref _Code, value); }
        public DateTime ValidFrom { get => _ValidFrom; set => Set(ref _ValidFrom, value); }
        public DateTime ValidTo { get => _ValidTo; set => Set(ref _ValidTo, value); }

        /// <summary>True when an order with this code is unlocked at once, without review.</summary>
        public bool InstantAccess { get => _InstantAccess; set => Set(ref _InstantAccess, value); }
    }

    /// <summary>The part of a promo code the order form keeps.</summary>
    public sealed class PromoCodeThin
    {
        public PromoCodeThin(PromoCode promoCode)
        {
            Code = promoCode.Code;
            InstantAccess = promoCode.InstantAccess;
        }

        public string Code { get; }
        public bool InstantAccess { get; }
    }
}
