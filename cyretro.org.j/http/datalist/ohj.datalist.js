/* ohjdatalist: not used by the settings page. */
