using Amazon.Fuel.Common.Data;

namespace Amazon.Fuel.Plugin.Launcher.Messages
{
    /// <summary>
    /// Asks that the running task for a product, such as its launch, be canceled.
    /// </summary>
    public class MessageCancelTask
    {
        public MessageCancelTask(object sender, ProductId productId)
        {
            Sender = sender;
            ProductId = productId;
        }

        public object Sender { get; }
        public ProductId ProductId { get; }
    }
}
