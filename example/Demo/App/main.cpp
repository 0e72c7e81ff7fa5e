#include "Motor.h"

int main()
{
    Motor motor;
    motor.start();
    return 0;
}
