// OpayoPaymentManager.7.cs imports this namespace; the API types themselves are in Domain.Api.
// An empty namespace declaration is enough for that using to compile.
namespace MelveVo.Plugin.Payments.OpayoPayment.Services.Api;
