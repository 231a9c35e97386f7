using System;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Plugin.Launcher.Messages;

namespace Amazon.Fuel.Plugin.Launcher.Models
{
    public class CancelTaskHandler : IDisposable
    {
        private readonly ProductId _productId;
        private readonly IDisposable _subscription;

        /// <summary>
        /// Watches for a cancel message for the product until this object is disposed.
        /// </summary>
        public CancelTaskHandler(IMessengerHub hub, ProductId productId)
        {
            _productId = productId;
            _subscription = hub.Subscribe<MessageCancelTask>(OnCancelTask);
        }

        /// <summary>
        /// True once a cancel message for the product has arrived.
        /// </summary>
        public bool IsCanceled { get; private set; }

        private void OnCancelTask(MessageCancelTask message)
        {
            if (message.ProductId?.Id == _productId.Id)
            {
                IsCanceled = true;
            }
        }

        public void Dispose()
        {
            _subscription.Dispose();
        }
    }
}
