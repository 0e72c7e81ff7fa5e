// Lib – a library, saved with a byte order mark.
int twice(int value);
