Shader "Inferno/Fog" { }
