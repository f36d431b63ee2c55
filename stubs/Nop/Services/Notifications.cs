// Stand-in for nopCommerce (the host): admin notifications, kept in TempData until the layout shows them.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Nop.Services.Messages
{
    /// <summary>
    /// Only the string overloads are here; nopCommerce's service also has a general method that
    /// takes the notification type, and an overload for an exception that can log it.
    /// </summary>
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);

        void WarningNotification(string message, bool encode = true);

        void ErrorNotification(string message, bool encode = true);
    }

    public record NotifyData(string Type, string Message, bool Encode);

    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        protected readonly IHttpContextAccessor _httpContextAccessor;
        protected readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        protected void Add(string type, string message, bool encode)
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
                return;

            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var list = Read(tempData);
            list.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonSerializer.Serialize(list);
        }

        public static List<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData.Peek(TempDataKey) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : [];

        public void SuccessNotification(string message, bool encode = true) => Add("success", message, encode);

        public void WarningNotification(string message, bool encode = true) => Add("warning", message, encode);

        public void ErrorNotification(string message, bool encode = true) => Add("error", message, encode);
    }
}
