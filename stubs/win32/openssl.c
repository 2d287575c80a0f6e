/* Stands in for the OpenSSL 1.0 entry points that OpenSSL 3 turned into macros or removed:
   SSL_library_init, SSL_load_error_strings, ERR_free_strings and the client method tables
   (SSLv2 and SSLv3 no longer exist: null, so SSL_CTX_new fails and reports it). */
#include <openssl/ssl.h>
#undef SSL_library_init
#undef SSL_load_error_strings
#undef ERR_free_strings
#undef SSLv23_client_method

int SSL_library_init(void) { return OPENSSL_init_ssl(0, 0); }
void SSL_load_error_strings(void)
{
    OPENSSL_init_ssl(OPENSSL_INIT_LOAD_SSL_STRINGS | OPENSSL_INIT_LOAD_CRYPTO_STRINGS, 0);
}
void ERR_free_strings(void) {}
const SSL_METHOD *SSLv23_client_method(void) { return TLS_client_method(); }
const SSL_METHOD *SSLv2_client_method(void) { return 0; }
const SSL_METHOD *SSLv3_client_method(void) __attribute__((alias("SSLv2_client_method")));
