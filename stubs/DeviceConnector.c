/* Stand-in for the native device connector engine, which drives devices that are not here:
   a loopback device that hands each message it is sent straight back through the callback. */
typedef void (*MessageCallback)(const char *message);

static MessageCallback callback;

void DeviceConnector_init(MessageCallback messageCallback)
{
    callback = messageCallback;
}

void DeviceConnector_sendMessage(const char *message)
{
    if (callback)
        callback(message);
}
