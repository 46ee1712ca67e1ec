/* Touch and pointer scrolling are the browser's own. */
