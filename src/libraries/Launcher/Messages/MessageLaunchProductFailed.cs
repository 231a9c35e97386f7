using Amazon.Fuel.Common.Data;

namespace Amazon.Fuel.Plugin.Launcher.Messages
{
    /// <summary>
    /// Published when a launch of a product ends in a result other than success or cancel.
    /// </summary>
    public class MessageLaunchProductFailed
    {
        public MessageLaunchProductFailed(object sender, ELaunchProductResult result, ProductId productId, string shortcutName)
        {
            Sender = sender;
            Result = result;
            ProductId = productId;
            ShortcutName = shortcutName;
        }

        public object Sender { get; }
        public ELaunchProductResult Result { get; }
        public ProductId ProductId { get; }
        public string ShortcutName { get; }
    }
}
