/* ohjcolumnlayout: not used by the settings page. */
