/* ohjholdbutton: not used by the settings page. */
