/* ohjpagenavigator: not used by the settings page. */
