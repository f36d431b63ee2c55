// Stand-in for nopCommerce (the host): the admin MVC framework pieces that the plugin's controllers, models and validators use.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller
    {
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// Selects the action only when the posted form holds one of the named submit buttons.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        protected readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public record BaseSearchModel : BaseNopModel
    {
        public int Page { get; set; } = 1;

        public int PageSize { get; set; } = 15;

        public int Draw { get; set; }

        /// <summary>
        /// Always sets page 1 and 15 rows, whereas nopCommerce's parameterless SetGridPageSize
        /// takes the page size from its admin area settings.
        /// </summary>
        public void SetGridPageSize()
        {
            Page = 1;
            PageSize = 15;
        }
    }

    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        public int Draw { get; set; }

        public int RecordsFiltered { get; set; }

        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            listModel.Data = await dataFillFunction().ToListAsync();
            listModel.Draw = searchModel?.Draw ?? 0;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>
    /// Marks a model property whose posted value keeps its white space.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Permission check: the host's one signed-in admin holds every permission, so the check lets it through.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = [permissionSystemName];
        }

        private class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            protected readonly string _permissionSystemName;
            protected readonly IWorkContext _workContext;

            public CheckPermissionFilter(string permissionSystemName, IWorkContext workContext)
            {
                _permissionSystemName = permissionSystemName;
                _workContext = workContext;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                var customer = await _workContext.GetCurrentCustomerAsync();
                // The permission name is stored but never checked here. Any active current
                // customer passes, and a missing or inactive one gets a forbid result, whereas
                // nopCommerce authorizes the named permission through its permission service.
                if (customer is not { Active: true })
                    context.Result = new ForbidResult();
            }
        }
    }

    /// <summary>
    /// Runs the FluentValidation validator of each action argument and puts its errors into the model state.
    /// </summary>
    public class ValidationFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var (name, argument) in context.ActionArguments)
            {
                if (argument == null)
                    continue;
                var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
                if (context.HttpContext.RequestServices.GetService(validatorType) is not IValidator validator)
                    continue;

                var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                foreach (var error in result.Errors)
                    context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }

            await next();
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// A display name read from the locale resources.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null);
    }

    public class NopUrlHelper : INopUrlHelper
    {
        protected readonly LinkGenerator _linkGenerator;
        protected readonly IHttpContextAccessor _httpContextAccessor;

        public NopUrlHelper(LinkGenerator linkGenerator, IHttpContextAccessor httpContextAccessor)
        {
            _linkGenerator = linkGenerator;
            _httpContextAccessor = httpContextAccessor;
        }

        public string RouteUrl(string routeName, object values = null) =>
            _httpContextAccessor.HttpContext is { } context
                ? _linkGenerator.GetPathByRouteValues(context, routeName, values)
                : _linkGenerator.GetPathByRouteValues(routeName, values);
    }

    /// <summary>
    /// Maps a plugin's own routes; the host calls every route provider at start.
    /// </summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule,
            Task<string> errorMessage) =>
            rule.WithMessage(_ => errorMessage.GetAwaiter().GetResult());

        public static IRuleBuilderOptions<T, TProperty> MustAwait<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder,
            Func<T, TProperty, Task<bool>> predicate) =>
            ruleBuilder.Must((model, value) => predicate(model, value).GetAwaiter().GetResult());
    }
}
