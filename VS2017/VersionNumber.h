/* The Rhapsody version this extension works with. */
static const char* rhp_version_id_str = "9.0.2";
static const char* rhp_ifix_str = "";
