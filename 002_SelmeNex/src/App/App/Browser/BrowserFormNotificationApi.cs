/*
 * Provides a JavaScript page script that adds toast-style notifications, plus a C# helper that
 * builds a call into it. The helper's output works only on pages where Script has already run,
 * because it calls the showNotification function that Script defines. In the page,
 * showNotification injects the styles when needed, creates one fixed container on first use,
 * appends a text-only message div and removes it after six seconds.
 */
using SelmeNex.Domain.Services.Browser;
using Newtonsoft.Json;

namespace SelmeNex.App.App.Browser
{
    public class BrowserFormNotificationApi : IBrowserPageApi
    {

        public static string ShowNotificationScript(string msg)
        {
            // JsonConvert.ToString with a single-quote delimiter produces an escaped,
            // single-quoted JavaScript literal, and null becomes an empty one; for example, the
            // message it's yields showNotification('it\'s');.
            return $"showNotification({JsonConvert.ToString(msg ?? string.Empty, '\'')});";
        }



        /// <summary>
        /// setupNotifications adds the style element only once, since it first checks for the
        /// element's id. It returns false while document.head is missing, and then the message is
        /// only logged, not queued. Messages are set through textContent, so any markup is shown as
        /// literal text. The six-second removal timer outlasts the hide animation, which starts at
        /// 5s and ends at 5.3s, so each element is already invisible when it is removed.
        /// </summary>
        public string Script { get; } = @"
// Setup function to inject styles
function setupNotifications() {
    // Ensure document.head exists before trying to append
    if (!document.head) {
        console.warn('setupNotifications called before document.head exists, deferring...');
        return false;
    }

    // Check if already setup
    if (document.querySelector('#jr-notification-styles')) {
        return true;
    }

    const style = document.createElement('style');
    style.id = 'jr-notification-styles';
    style.textContent = `
        .jr-notification-container {
            position: fixed;
            top: 20px;
            left: 20px;
            z-index: 10000;
            display: flex;
            flex-direction: column;
            gap: 10px;
        }

        .jr-notification {
            background-color: #333;
            color: white;
            padding: 15px 25px;
            border-radius: 4px;
            box-shadow: 0 2px 5px rgba(0,0,0,0.2);
            opacity: 0;
            transform: translateX(-100%);
            animation: jr-notification-show 0.3s ease-out forwards,
                      jr-notification-hide 0.3s ease-in 5s forwards;
        }

        @keyframes jr-notification-show {
            0% {
                opacity: 0;
                transform: translateX(-100%);
            }
            100% {
                opacity: 1;
                transform: translateX(0);
            }
        }

        @keyframes jr-notification-hide {
            0% {
                opacity: 1;
                transform: translateX(0);
            }
            100% {
                opacity: 0;
                transform: translateX(-100%);
            }
        }
    `;
    document.head.appendChild(style);
    return true;
}

// Notification function
function showNotification(message) {
    // Ensure notifications are setup
    if (!setupNotifications()) {
        console.warn('Cannot show notification yet, DOM not ready:'+message);
        return;
    }

    // Create notification container if it doesn't exist
    let container = document.querySelector('.jr-notification-container');
    if (!container) {
        // Ensure body exists
        if (!document.body) {
            console.warn('Cannot show notification, document.body not ready:'+message);
            return;
        }
        container = document.createElement('div');
        container.className = 'jr-notification-container';
        document.body.appendChild(container);
    }

    // Create notification element
    const notification = document.createElement('div');
    notification.className = 'jr-notification';
    notification.textContent = message;
    container.appendChild(notification);

    // Remove notification after animation
    setTimeout( () => {
            notification.remove();
    }, 6*1000);
}

// Initialize when DOM is ready
if (document.readyState === 'loading') {
    document.addEventListener('DOMContentLoaded', setupNotifications);
} else {
    setupNotifications();
}
";

    }
}
