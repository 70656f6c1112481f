/*
 * An InvalidOperationException subtype carrying a message and an optional inner cause.
 */
using Microsoft.Win32;

namespace Cylenor;

internal sealed class EncryptedWebStorageException(string message, Exception? cause = null) : InvalidOperationException(message, cause);
