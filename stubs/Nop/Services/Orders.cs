// Stand-in of nopCommerce's Nop.Services.Orders (orders and notes, payment status changes through the
// payment method, payment fee, shopping cart), written from the plugin's calls and the host's order pages.
using LinqToDB;
using LinqToDB.Async;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Payments;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        /// <summary>The order's notes, oldest first</summary>
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId)
        {
            return _orderRepository.GetByIdAsync(orderId);
        }

        public async Task<Order> GetOrderByGuidAsync(Guid orderGuid)
        {
            return orderGuid == Guid.Empty ? null : await _orderRepository.Table.FirstOrDefaultAsync(o => o.OrderGuid == orderGuid);
        }

        public Task InsertOrderAsync(Order order)
        {
            return _orderRepository.InsertAsync(order);
        }

        public Task UpdateOrderAsync(Order order)
        {
            return _orderRepository.UpdateAsync(order);
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            return _orderNoteRepository.InsertAsync(orderNote);
        }

        public async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId)
        {
            return await _orderNoteRepository.GetAllAsync(q => q.Where(n => n.OrderId == orderId).OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id));
        }
    }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        Task<bool> CanCaptureAsync(Order order);
        /// <summary>Captures through the order's payment method; returns its errors</summary>
        Task<IList<string>> CaptureAsync(Order order);
        Task<bool> CanVoidAsync(Order order);
        Task<IList<string>> VoidAsync(Order order);
        Task<bool> CanRefundAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
    }

    /// <summary>
    /// Changes an order's payment status, through its payment method where money moves, and notes each change
    /// </summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderService _orderService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly ILogger _logger;

        public OrderProcessingService(IOrderService orderService, IPaymentPluginManager paymentPluginManager, ILogger logger)
        {
            _orderService = orderService;
            _paymentPluginManager = paymentPluginManager;
            _logger = logger;
        }

        private async Task AddOrderNoteAsync(Order order, string note)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });
        }

        /// <summary>A pending order moves on to processing once its payment is authorised or paid</summary>
        private async Task SetPaymentStatusAsync(Order order, PaymentStatus paymentStatus, string note)
        {
            order.PaymentStatus = paymentStatus;
            if (paymentStatus == PaymentStatus.Paid)
                order.PaidDateUtc ??= DateTime.UtcNow;
            // The order only moves on to processing here; nopCommerce's status check can also
            // complete a paid order whose shipping is done, and it raises events and messages that
            // this stub does not.
            if (order.OrderStatus == OrderStatus.Pending && paymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
                order.OrderStatus = OrderStatus.Processing;

            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, note);
        }

        private async Task<IPaymentMethod> GetPaymentMethodAsync(Order order)
        {
            return await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        }

        /// <summary>Calls the payment method; an exception counts as an error of the result</summary>
        private async Task<IList<string>> ProcessAsync<TResult>(Order order, string action, Func<IPaymentMethod, Task<TResult>> call,
            Func<TResult, Task> applySuccess) where TResult : PaymentResultBase, new()
        {
            TResult result;
            try
            {
                result = await call(await GetPaymentMethodAsync(order));
            }
            catch (Exception exception)
            {
                result = new TResult();
                result.AddError(exception.Message);
            }

            if (result.Success)
                await applySuccess(result);
            else
            {
                var errors = string.Join(". ", result.Errors);
                await AddOrderNoteAsync(order, $"Unable to {action} order. {errors}");
                await _logger.ErrorAsync($"Error {action} order #{order.Id}. Error: {errors}");
            }

            return result.Errors;
        }

        public bool CanMarkOrderAsPaid(Order order)
        {
            return order.OrderStatus != OrderStatus.Cancelled
                && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded or PaymentStatus.Voided);
        }

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");

            await SetPaymentStatusAsync(order, PaymentStatus.Paid, "Order has been marked as paid");
        }

        public bool CanMarkOrderAsAuthorized(Order order)
        {
            return order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;
        }

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            await SetPaymentStatusAsync(order, PaymentStatus.Authorized, "Order has been marked as authorized");
        }

        public async Task<bool> CanCaptureAsync(Order order)
        {
            return order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Authorized
                && (await GetPaymentMethodAsync(order))?.SupportCapture == true;
        }

        public async Task<IList<string>> CaptureAsync(Order order)
        {
            if (!await CanCaptureAsync(order))
                throw new NopException("Cannot do capture for order.");

            return await ProcessAsync(order, "capture", method => method.CaptureAsync(new CapturePaymentRequest { Order = order }), async result =>
            {
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                await SetPaymentStatusAsync(order, result.NewPaymentStatus, "Order has been captured");
            });
        }

        public async Task<bool> CanVoidAsync(Order order)
        {
            // This stub does not check the order total, while nopCommerce refuses to void an order
            // whose total is zero.
            return order.PaymentStatus == PaymentStatus.Authorized && (await GetPaymentMethodAsync(order))?.SupportVoid == true;
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            if (!await CanVoidAsync(order))
                throw new NopException("Cannot do void for order.");

            return await ProcessAsync(order, "void", method => method.VoidAsync(new VoidPaymentRequest { Order = order }),
                result => SetPaymentStatusAsync(order, result.NewPaymentStatus, "Order has been voided"));
        }

        public async Task<bool> CanRefundAsync(Order order)
        {
            return order.OrderTotal > 0 && order.RefundedAmount == 0 && order.PaymentStatus == PaymentStatus.Paid
                && (await GetPaymentMethodAsync(order))?.SupportRefund == true;
        }

        public async Task<IList<string>> RefundAsync(Order order)
        {
            if (!await CanRefundAsync(order))
                throw new NopException("Cannot do refund for order.");

            var amount = order.OrderTotal;
            return await ProcessAsync(order, "refund",
                method => method.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = false }),
                result =>
                {
                    order.RefundedAmount += amount;
                    return SetPaymentStatusAsync(order, result.NewPaymentStatus, $"Order has been refunded. Amount = {amount:0.00}");
                });
        }

        public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            return order.OrderTotal > 0 && amountToRefund > 0 && order.RefundedAmount + amountToRefund <= order.OrderTotal
                && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded
                && (await GetPaymentMethodAsync(order))?.SupportPartiallyRefund == true;
        }

        public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            if (!await CanPartiallyRefundAsync(order, amountToRefund))
                throw new NopException("Cannot do partial refund for order.");

            return await ProcessAsync(order, "partially refund",
                method => method.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = true }),
                result =>
                {
                    order.RefundedAmount += amountToRefund;
                    return SetPaymentStatusAsync(order, result.NewPaymentStatus, $"Order has been partially refunded. Amount = {amountToRefund:0.00}");
                });
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IRepository<Product> _productRepository;

        public OrderTotalCalculationService(IRepository<Product> productRepository)
        {
            _productRepository = productRepository;
        }

        /// <summary>
        /// Only product price times quantity is counted, and a product that is not found counts as
        /// zero. Discounts, tax, attribute prices and tier prices, which nopCommerce's subtotal
        /// takes in, are left out.
        /// </summary>
        public async Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = 0M;
            foreach (var item in cart ?? new List<ShoppingCartItem>())
                subTotal += ((await _productRepository.GetByIdAsync(item.ProductId))?.Price ?? 0) * item.Quantity;

            return subTotal;
        }

        /// <summary>The fee, or that percentage of the cart's subtotal</summary>
        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= 0)
                return fee;

            // The percentage is taken of this stub's subtotal, whereas nopCommerce takes it of the
            // cart total without the payment fee. For example, a fee of 2.5 on a subtotal of 80
            // gives 2.00.
            return Math.Round(await GetShoppingCartSubTotalAsync(cart) * fee / 100M, 2, MidpointRounding.AwayFromZero);
        }
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        /// <summary>Whether the cart holds a recurring product</summary>
        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _cartRepository;
        private readonly IRepository<Product> _productRepository;

        public ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IRepository<Product> productRepository)
        {
            _cartRepository = cartRepository;
            _productRepository = productRepository;
        }

        public async Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        {
            if (customer == null)
                return new List<ShoppingCartItem>();

            return await _cartRepository.GetAllAsync(q => q.Where(i => i.CustomerId == customer.Id
                && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType)
                && (storeId == 0 || i.StoreId == storeId)).OrderBy(i => i.Id));
        }

        public async Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart)
        {
            var productIds = shoppingCart?.Select(i => i.ProductId).ToList() ?? new List<int>();
            return productIds.Count > 0 && await _productRepository.Table.AnyAsync(p => productIds.Contains(p.Id) && p.IsRecurring);
        }
    }
}
