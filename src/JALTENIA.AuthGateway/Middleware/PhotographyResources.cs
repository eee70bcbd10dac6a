namespace JALTENIA.AuthGateway.Middleware
{
    public static class PhotographyResources
    {
        /// <summary>
        /// Placeholder for an identity without a photo: a blank (transparent) 1x1 PNG.
        /// </summary>
        public static readonly byte[] DefaultAvatar = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");
    }
}
