// Stand-in for Prime31's Etcetera plugin for Android (Prime31.EtceteraAndroid): no store or review
// dialog exists here, so the review calls do nothing.
namespace Prime31
{
    public static class EtceteraAndroid
    {
        public static void resetAskForReview() { }

        public static void askForReviewSetButtonTitles(string remindMeLaterButton, string dontAskAgainButton, string rateItButton) { }

        public static void askForReviewNow(string title, string message, bool isAmazonAppStore = false) { }

        public static void openReviewPageInPlayStore(bool isAmazonAppStore = false) { }
    }
}
