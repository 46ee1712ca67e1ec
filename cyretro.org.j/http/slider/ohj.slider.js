/* ohjslider: not used by the settings page. */
