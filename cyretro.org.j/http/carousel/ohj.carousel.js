/* ohjcarousel: not used by the settings page. */
