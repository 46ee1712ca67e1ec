/* ohjprogress: not used by the settings page. */
