/* Stand-in for the WebCreator core bundle (wccore.js), built by the product's own web build apart from this library:
   the cookie acceptance that the cookie banner script calls on every published page. */
var CookieAcceptation = {
	options: null,
	accepted: null,
	setCookieOptions: function (options) { this.options = options; },
	setCookieBannerPage: function (html, js, css, backColor, isMobile) {
		this.options = { bannerPage: { html: html, js: js, css: css }, backColor: backColor, isMobile: isMobile };
	},
	isAccepted: function (kind) { this.accepted = kind; return true; }
};
