namespace BoneLib { public static class Hooking { } public static class Player { } }
namespace BoneLib.BoneMenu { public class Page { } }
namespace BoneLib.Notifications { public static class Notifier { } public class Notification { } public class NotificationText { } }
