/* ohjborderlayout: not used by the settings page. */
