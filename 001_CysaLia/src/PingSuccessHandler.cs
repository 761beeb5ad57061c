namespace CysaLia
{
    delegate void PingSuccessHandler();
}
