# A Rhapsody model, in the stand-in's model file format (stubs/Rhapsody/ModelFile.cs).
project Demo language=C++ guid=5f0c3c2a-0000-4000-8000-000000000001
component DemoExe type=executable guid=5f0c3c2a-0000-4000-8000-000000000002
configuration Debug guid=5f0c3c2a-0000-4000-8000-000000000003
class Controller guid=5f0c3c2a-0000-4000-8000-000000000004
class Motor guid=5f0c3c2a-0000-4000-8000-000000000005 file=../App/Motor.h file=../App/Motor.cpp
