/* Stand-in for the booking client, viewpoint.exe: a native program that waits until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
